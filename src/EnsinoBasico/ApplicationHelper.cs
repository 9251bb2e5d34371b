namespace EnsinoBasico
{
	/// <summary>
	/// The running application: one instance, whose configuration the application's start fills.
	/// </summary>
	public class ApplicationHelper
	{
		public class Configuracao
		{
			/// <summary>
			/// True when the school also has a vocational part (the Profissional database).
			/// </summary>
			public bool TemProfissional { get; set; }
		}

		private static readonly ApplicationHelper application = new ApplicationHelper();

		public Configuracao Config { get; } = new Configuracao();

		public static ApplicationHelper GetFromApplication()
		{
			return application;
		}
	}
}
