using System.Collections.Generic;

namespace EstatisticaFaltas.Graficos
{
	/// <summary>
	/// The data of one chart: its title, its kind and one series a bar.
	/// </summary>
	public class GraphInfo
	{
		public enum Tipo
		{
			Flexivel,
			AnosComMaisFaltas,
			TurmasComMaisFaltas,
			DisciplinasComMaisFaltas,
			AlunosComMaisFaltas,
			ProfessoresComMaisFaltas
		}

		public class DataSource
		{
			public string SerieName { get; set; }

			/// <summary>
			/// The count of each absence type, keyed by its name (FI, FJ, ...).
			/// </summary>
			public Dictionary<string, double> DicValues { get; set; }

			public int Total { get; set; }
		}

		public string Titulo { get; set; }

		public Tipo TipoGrafico { get; set; }

		public List<DataSource> Valores { get; set; }
	}
}
