using EnsinoBasico;
using InovarMais.Core;
using Microsoft.Data.Sqlite;
using SqlServer;
using System;
using System.IO;

namespace EstatisticaFaltas.Tests
{
	/// <summary>
	/// A school's three databases, made from sql/ in a temporary folder, with the rows below, and
	/// the library pointed at them through the stand-in, as the example's start does.
	///
	/// School year 2025, class 7º A in both parts. Regular absences from 2025-10-06 to 2025-10-10:
	/// Ana 4 (Matemática FI, FM; Português FJ, TPC), Carla 2 (Matemática FI, FD), Duarte, Eva, Filipe
	/// and Gil 1 each (Português FP); outside: Ana on 10-05 and 10-11, Carla in class 7º B of 2024.
	/// Rui teaches Matemática, Marta Português. Vocational: Carla,
	/// Matemática on 10-08 (two FI time slots, Marta) and Programação on 10-09 (one FI, Sara), the
	/// latter with a recovery measure (RJ 1, RI 2) and a corrective one (RJ 3, RI 0).
	/// </summary>
	public class Escola : IDisposable
	{
		public static readonly DateTime Inicio = new DateTime(2025, 10, 6, 10, 30, 0);
		public static readonly DateTime Fim = new DateTime(2025, 10, 10, 9, 0, 0);

		const string DataEnsino = @"
insert into D_NomeAnoEscolar values (7, '7º ano');
insert into I_IdentAluno values (1, 101, 'Ana Silva'), (3, 103, 'Carla Dias'),
	(4, 104, 'Duarte Lima'), (5, 105, 'Eva Mota'), (6, 106, 'Filipe Sá'), (7, 107, 'Gil Vaz');
insert into D_Professor values (1, 'Rui Sousa'), (2, 'Marta Reis'), (3, 'Sara Nunes');";

		const string Ensino = @"
insert into M_Turma values (1, 'A', 7, 2025), (2, 'B', 7, 2024);
insert into C_Disciplina values (1, 'Matemática'), (2, 'Português');
insert into C_MatrizCurricular values (1, 1), (2, 2);
insert into M_OfertaCurricular values (1, 1, 1), (2, 1, 2), (3, 2, 1);
insert into M_OfertaTurno values (1, 1), (2, 2), (3, 3);
insert into M_Matricula values (1, 1), (2, 3), (4, 4), (5, 5), (6, 6), (7, 7);
insert into M_LinhaMatricula values (1, 1, 1), (2, 2, 1), (3, 1, 2), (4, 2, 4), (5, 2, 5), (6, 2, 6), (7, 2, 7), (8, 3, 2);
insert into M_MatriculaFalta values
	(1, 1, 1, '2025-10-06 00:00:00', '08:15', '09:05'), (2, 2, 4, '2025-10-07 00:00:00', '10:00', '10:50'),
	(3, 3, 1, '2025-10-06 00:00:00', '08:15', '09:05'), (4, 3, 3, '2025-10-10 00:00:00', '11:00', '11:50'),
	(5, 1, 2, '2025-10-08 00:00:00', '08:15', '09:05'), (6, 2, 6, '2025-10-09 00:00:00', '10:00', '10:50'),
	(7, 4, 5, '2025-10-08 00:00:00', '10:00', '10:50'), (8, 5, 5, '2025-10-08 00:00:00', '10:00', '10:50'),
	(9, 6, 5, '2025-10-08 00:00:00', '10:00', '10:50'), (10, 7, 5, '2025-10-08 00:00:00', '10:00', '10:50'),
	(11, 1, 1, '2025-10-05 00:00:00', '08:15', '09:05'), (12, 1, 1, '2025-10-11 00:00:00', '08:15', '09:05'),
	(13, 8, 1, '2025-10-07 00:00:00', '08:15', '09:05');
insert into P_ProfessorSumario values (1, 1, '2025-10-06 00:00:00', '08:15');
insert into P_ProfessorPresenteSumario values (5, 1, 1), (6, 1, 3);
insert into M_OfertaProfessor values (1, 1), (2, 2);";

		const string Profissional = @"
insert into M_Turma values (1, 'A', 7, 2025);
insert into C_Disciplina values (5, 'Matemática'), (6, 'Programação');
insert into C_MatrizCurricular values (1, 5), (2, 6);
insert into C_DistribuicaoCurricular values (1, 1), (2, 2);
insert into M_OfertaCurricular values (1, 1, 1), (2, 1, 2);
insert into M_OfertaTurno values (1, 1), (2, 2);
insert into M_Matricula values (1, 3);
insert into M_LinhaMatricula values (1, 1, 1), (2, 2, 1);
insert into M_LinhaMatriculaFalta values (1, 1, '2025-10-08 00:00:00'), (2, 2, '2025-10-09 00:00:00');
insert into M_TempoTipoFalta values (1, 1, '08:15', '09:05', 1), (1, 1, '09:05', '09:55', 1), (2, 1, '14:00', '14:50', 2);
insert into P_ProfessorSumario values (1, 2, 1), (2, 3, null);
insert into M_DistribuicaoModulo values (1, 1);
insert into C_ModuloCurricular values (1, 'M1', 'Funções');
insert into M_ProfessorTurno values (1, 2), (2, 3);
insert into M_EstatutoAlunoProvasRecuperacao values (1, 1, 2);
insert into M_EstatutoAlunoMedidasCorrectivas values (1, 3, 0);
insert into M_EstatutoAlunoSumarioRecupera values (2, 1, null), (2, null, 1);";

		public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "escola-" + Guid.NewGuid().ToString("N"));

		public Escola()
		{
			Directory.CreateDirectory(Pasta);
			foreach (var (bd, linhas) in new[] { ("Ensino", Ensino), ("Profissional", Profissional), ("DataEnsino", DataEnsino) })
			{
				using (var con = new SqliteConnection("Data Source=" + Path.Combine(Pasta, bd + ".db") + ";Pooling=False"))
				{
					con.Open();
					var cmd = con.CreateCommand();
					cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", bd + ".sql")) + linhas;
					cmd.ExecuteNonQuery();
				}
			}

			SQL.Provider = SqlServerFactory.Instance;
			SQL.ConnectionString = "Data Source=" + Path.Combine(Pasta, "{0}.db");
			ApplicationHelper.GetFromApplication().Config.TemProfissional = true;
		}

		public void Dispose()
		{
			Directory.Delete(Pasta, true);
		}
	}
}
