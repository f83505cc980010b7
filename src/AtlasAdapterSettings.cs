namespace ZALNERO.Atlas.Adapter
{
	/// <summary>
	/// Controls Atlas Adapter backend settings that cannot be stored in the DB,
	/// e.g. since they are needed while downloading the model from the DB.
	/// </summary>
	public static class AtlasAdapterSettings
	{
		/// <summary>
		/// Used to turn off login/password requirement.
		/// </summary>
		public static bool CheckPermissions { get; set; }
		
		/// <summary>
		/// Used to turn on automatically reloading of sessions.
		/// </summary>
		public static bool AutoReloadSessions { get; set; }

		/// <summary>
		/// Used to disable (by setting to False) the automatic logging of land pattern configuration permissions.
		/// </summary>
		public static bool AutomaticLogging { get; set; } = true;
	}
}
