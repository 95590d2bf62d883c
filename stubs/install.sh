#!/usr/bin/env bash
# Runs DriverInstaller the way an installer host does, through the stand-ins in stubs/ (see the README):
#   stubs/install.sh       lay out a fresh Drivers/drivers.zip beside Common.dll, then install
#   stubs/install.sh /u    uninstall
# The current directory of the run is a stand-in Windows folder, stubs/bin/Windows (INF/ and shutdown.exe).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/../Common.slnx" -v q -nologo
bin=net48
common="$here/../002_Common/src/Common/bin/Debug/$bin"
windows="$here/bin/Windows"
mkdir -p "$windows/INF"
cp "$here/shutdown/bin/Debug/$bin/shutdown.exe" "$windows/"

if [ "${1:-}" != /u ]; then
    case $(uname -m) in
        aarch64) arch=arm64 ;;
        *) arch=x64 ;;
    esac
    package=$(mktemp -d)
    mkdir "$package/$arch"
    cp "$here"/Drivers/*.inf "$here/Common.DriverInstaller/bin/Debug/$bin/Common.DriverInstaller.exe" "$package/$arch/"
    rm -rf "$common/Drivers"
    mkdir "$common/Drivers"
    (cd "$package" && python3 -m zipfile -c "$common/Drivers/drivers.zip" "$arch")
    rm -rf "$package"
fi

cd "$windows"
mono "$here/InstallUtil/bin/Debug/$bin/InstallUtil.exe" /LogToConsole=true "$@" "$common/Common.dll"
