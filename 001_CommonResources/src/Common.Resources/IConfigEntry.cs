namespace Common.Resources {
	/// <summary>
	/// Setting Value goes through the owning ConfigFile, and it writes to disk only when autosave
	/// is on.
	/// </summary>
	public interface IConfigEntry<T> {
		/// <returns>key used to find this entry</returns>
		string Key { get; }

		/// <summary>
		/// When not found an appropriate default value is returned. When set and the file was created <see cref="ConfigFile.Load"/>
		/// with <code>writable: true</code> the entry and its parents are created (if needed) and reflect the current value.
		/// </summary>
		T Value { get; set; }
	}
}
