// Texts of the older screens, read from the same text database (Ini/textdb).
public static class registry
{
	/// <summary>
	/// Most getters in gui pass a number from the run 340 to 348 to TextsDB.Get, but cont, login,
	/// yourName and password pass 101, 139, 137 and 138.
	/// </summary>
	public static class gui
	{
		/// <summary>
		/// Each getter calls TextsDB.Get anew on every read and keeps nothing in this class, so a
		/// caller always gets whatever TextsDB returns for that number at that moment.
		/// </summary>
		public static string ok { get { return TextsDB.Get(340); } }
		public static string cancel { get { return TextsDB.Get(341); } }
		public static string cont { get { return TextsDB.Get(101); } }
		public static string nextRace { get { return TextsDB.Get(342); } }
		public static string money { get { return TextsDB.Get(343); } }
		public static string tuneCar { get { return TextsDB.Get(344); } }
		public static string revert { get { return TextsDB.Get(345); } }
		public static string setDefaults { get { return TextsDB.Get(346); } }
		public static string dowmforce { get { return TextsDB.Get(347); } }
		public static string login { get { return TextsDB.Get(139); } }
		public static string createUser { get { return TextsDB.Get(348); } }
		public static string yourName { get { return TextsDB.Get(137); } }
		public static string password { get { return TextsDB.Get(138); } }
	}

	/// <summary>
	/// Works like gui: each of the three getters calls TextsDB.Get on every read, with 134, 135 or
	/// 131, and stores nothing.
	/// </summary>
	public static class gh
	{
		public static string t_errUserNameTooShort { get { return TextsDB.Get(134); } }
		public static string t_errPasswordTooShort { get { return TextsDB.Get(135); } }
		public static string t_connectingToServer { get { return TextsDB.Get(131); } }
	}
}
