/*
 * Checks DataService's absence lists and charts against the rows that Escola writes into three
 * temporary databases. Escola is one fixture shared by the tests of this class. GetDisciplinas and
 * GetDocentes give absence rows from both parts, and the chart methods group those rows, count
 * each chosen type and then rank or merge the series. Every expected number follows from Escola's
 * rows: ten regular absences between Inicio and Fim, and for Carla three vocational time slots
 * plus six RI and RJ copies.
 */
using EnsinoBasico;
using EstatisticaFaltas.Graficos;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static EstatisticaFaltas.DataService.Info.TipoFalta;

namespace EstatisticaFaltas.Tests
{
	public class DataServiceTests : IClassFixture<Escola>
	{
		/// <summary>
		/// Inicio is 10:30 and Fim is 09:00, yet the 08:15 absences of 2025-10-06 and the 11:00 one
		/// of 2025-10-10 are counted, since only the dates bound the range.
		/// </summary>
		static readonly DateTime Inicio = Escola.Inicio;
		static readonly DateTime Fim = Escola.Fim;
		/// <summary>
		/// RI and RJ stay out, so chart totals here never include the recovery copies.
		/// </summary>
		static readonly List<DataService.Info.TipoFalta> Todos = new List<DataService.Info.TipoFalta> { FI, FM, FD, FJ, FP, TPC };

		static List<(string, int)> Series(GraphInfo g)
		{
			return g.Valores.Select(x => (x.SerieName, x.Total)).ToList();
		}

		[Fact]
		public void GetDisciplinas_lists_regular_then_vocational_absences()
		{
			var lista = DataService.GetDisciplinas(Inicio, Fim, 2025);

			// Ten regular rows (Ana 4, Carla 2, four students 1 each) come first, then nine
			// vocational rows: three FI time slots, two RI and four RJ copies.
			Assert.Equal(19, lista.Count);
			Assert.All(lista.Take(10), x => Assert.Equal(AppItem.EnsinoBasico, x.App));
			Assert.All(lista.Skip(10), x => Assert.Equal(AppItem.Profissional, x.App));
			var f = lista.Single(x => x.Tipo == FM);
			Assert.Equal((101, "Ana Silva", "7º", "7º A", "Matemática", 1, "08:15", "09:05", new DateTime(2025, 10, 8)),
				(f.Processo, f.Aluno, f.Ano, f.Turma, f.Disciplina, f.IdDisciplina, f.HoraInicio, f.HoraFim, f.DataFalta));
			var v = lista.Single(x => x.App == AppItem.Profissional && x.HoraInicio == "09:05");
			Assert.Equal((103, "Carla Dias", "7º A", "Matemática", FI, "09:55", "M1", "Funções", new DateTime(2025, 10, 8)),
				(v.Processo, v.Aluno, v.Turma, v.Disciplina, v.Tipo, v.HoraFim, v.CodigoModulo, v.DesignacaoModulo, v.DataFalta));
		}

		[Fact]
		public void Recovery_and_corrective_measures_add_RI_and_RJ_copies_of_the_absence()
		{
			// RI 2 comes from the recovery measure alone, since the corrective one has RI 0, and
			// RJ 4 is 1 plus 3. Every copy repeats the Programação absence of 2025-10-09.
			var copias = DataService.GetDisciplinas(Inicio, Fim, 2025).Where(x => x.Tipo == RI || x.Tipo == RJ).ToList();

			Assert.Equal(2, copias.Count(x => x.Tipo == RI));
			Assert.Equal(4, copias.Count(x => x.Tipo == RJ));
			Assert.All(copias, x => Assert.Equal(("Carla Dias", "Programação", "14:00", new DateTime(2025, 10, 9), AppItem.Profissional),
				(x.Aluno, x.Disciplina, x.HoraInicio, x.DataFalta, x.App)));
		}

		[Fact]
		public void Vocational_subject_takes_the_regular_id_of_its_name_or_its_own_plus_10000()
		{
			var disciplinas = DataService.GetDisciplinas(Inicio, Fim, 2025).Where(x => x.App == AppItem.Profissional)
				.Select(x => (x.Disciplina, x.IdDisciplina)).Distinct().OrderBy(x => x.IdDisciplina);

			// Vocational Matemática (id 5) finds regular Matemática by name and takes id 1.
			// Programação has no regular match, so 6 becomes 10006.
			Assert.Equal(new[] { ("Matemática", 1), ("Programação", 10006) }, disciplinas);
		}

		[Fact]
		public void Dates_bound_whole_days_both_included_and_other_school_years_are_left_out()
		{
			var dia = new DateTime(2025, 10, 6, 23, 0, 0);
			// Both bounds at 23:00 of one day still give that whole day, which holds Ana's and
			// Carla's 08:15 Matemática absences.
			Assert.Equal(new[] { 101, 103 }, DataService.GetDisciplinas(dia, dia, 2025).Select(x => x.Processo).OrderBy(x => x));

			// Carla's absence of 2025-10-07 is in a class of 2024.
			dia = new DateTime(2025, 10, 7, 12, 0, 0);
			Assert.Equal("Português", Assert.Single(DataService.GetDisciplinas(dia, dia, 2025)).Disciplina);
		}

		[Fact]
		public void GetDocentes_credits_each_absence_to_the_teacher_of_its_lesson()
		{
			// Only lessons with a teacher summary appear: the two 08:15 Matemática absences of
			// 2025-10-06, and one vocational row each for Marta's Matemática and Sara's
			// Programação.
			var lista = DataService.GetDocentes(Inicio, Fim, 2025);

			// Rui and Sara were both present at the regular lesson: the lowest presence is Rui's.
			Assert.Equal(new[]
			{
				(AppItem.EnsinoBasico, "Rui Sousa", 1, "7º", "7º A"),
				(AppItem.EnsinoBasico, "Rui Sousa", 1, "7º", "7º A"),
				(AppItem.Profissional, "Marta Reis", 1, "7º", "7º A"),
				(AppItem.Profissional, "Sara Nunes", 10006, "7º", "7º A")
			}, lista.Select(x => (x.App, x.Docente, x.IdDisciplina, x.Ano, x.Turma)).OrderBy(x => x.App).ThenBy(x => x.IdDisciplina));
		}

		[Fact]
		public void GetDataSourceGrafico_groups_by_the_chosen_parts()
		{
			var g = DataService.GetDataSourceGrafico(2025, false, true, true, true, true, Todos, true, true, Inicio, Fim);

			var series = g.Valores.ToDictionary(x => x.SerieName);
			// With the first flag off and the other four on, each name joins class, subject,
			// student and teacher. That gives 9 series: Ana's two subjects, Carla's Matemática
			// with Rui, four Português students, and Carla's two vocational subjects.
			Assert.Equal(9, series.Count);
			Assert.Equal((2, 1.0), (series["7º ano A Matemática Ana Silva Rui Sousa"].Total, series["7º ano A Matemática Ana Silva Rui Sousa"].DicValues["FM"]));
			Assert.Equal(1, series["7º ano A Português Gil Vaz Marta Reis"].Total);
			// Carla's vocational Matemática goes to Marta with its two FI slots, apart from her
			// regular series with Rui.
			Assert.Equal(2, series["7º ano A Matemática Carla Dias Marta Reis"].Total);
			Assert.Equal(1, series["7º ano A Programação Carla Dias Sara Nunes"].Total);
		}

		[Fact]
		public void A_vocational_series_with_a_regular_label_is_merged_and_others_are_appended()
		{
			var g = DataService.GetDataSourceGrafico(2025, false, false, true, false, false, Todos, true, true, Inicio, Fim);

			// Only the subject flag is on. Matemática merges Ana 2, Carla 2 and two vocational
			// slots into 6, while Programação has no regular label and comes last.
			Assert.Equal(new[] { ("Português", 6), ("Matemática", 6), ("Programação", 1) }, Series(g));
			Assert.Equal(new Dictionary<string, double> { ["FI"] = 4, ["FJ"] = 0, ["FP"] = 0, ["FD"] = 1, ["FM"] = 1, ["TPC"] = 0 }, g.Valores[1].DicValues);
			Assert.Equal((1, 1.0), (g.Valores[2].Total, g.Valores[2].DicValues["FI"]));
		}

		[Fact]
		public void GetAnoComMaisFaltas_counts_the_chosen_types_of_each_year()
		{
			var g = DataService.GetAnoComMaisFaltas(2025, new List<DataService.Info.TipoFalta> { FI, FD }, true, true, Inicio, Fim);

			var ano = Assert.Single(g.Valores);
			Assert.Equal(("7º ano", 6), (ano.SerieName, ano.Total));
			// FI 5 is Ana 1, Carla 1 and three vocational slots, and FD 1 is Carla's. Unchosen
			// types are neither keys nor part of the total.
			Assert.Equal(new Dictionary<string, double> { ["FI"] = 5, ["FD"] = 1 }, ano.DicValues);
		}

		[Fact]
		public void GetTurmasComMaisFaltas_totals_only_the_chosen_types()
		{
			var g = DataService.GetTurmasComMaisFaltas(2025, new List<DataService.Info.TipoFalta> { FI, FD }, true, true, Inicio, Fim);

			var turma = Assert.Single(g.Valores);
			Assert.Equal(("7º ano A", 6), (turma.SerieName, turma.Total));
			Assert.Equal(new Dictionary<string, double> { ["FI"] = 5, ["FD"] = 1 }, turma.DicValues);
		}

		[Fact]
		public void GetDisciplinasComMaisFaltas_ranks_subjects_by_name()
		{
			var g = DataService.GetDisciplinasComMaisFaltas(2025, Todos, true, true, Inicio, Fim);

			Assert.Equal(new[] { ("Português", 6), ("Matemática", 6), ("Programação", 1) }, Series(g));
			Assert.Equal((4.0, 4.0), (g.Valores[0].DicValues["FP"], g.Valores[1].DicValues["FI"]));
		}

		[Fact]
		public void GetAlunosComMaisFaltas_ranks_students()
		{
			var g = DataService.GetAlunosComMaisFaltas(2025, Todos, true, true, Inicio, Fim);

			Assert.Equal(6, g.Valores.Count);
			Assert.Equal(new[] { ("Carla Dias", 5), ("Ana Silva", 4) }, Series(g).Take(2));
			// Carla's 5 is her regular FI and FD plus three vocational FI slots, so her FI is 4.
			Assert.Equal((4.0, 1.0), (g.Valores[0].DicValues["FI"], g.Valores[0].DicValues["FD"]));
		}

		[Fact]
		public void Rankings_order_by_Todas_both_ways_and_keep_five_without_allData()
		{
			var g = DataService.GetAlunosComMaisFaltas(2025, Todos, true, false, Inicio, Fim);
			// Without allData only five of the six students stay, and the same limit cuts the nine
			// grouped series to five.
			Assert.Equal(new[] { 5, 4, 1, 1, 1 }, g.Valores.Select(x => x.Total));

			g = DataService.GetAlunosComMaisFaltas(2025, Todos, false, false, Inicio, Fim);
			Assert.Equal(new[] { 1, 1, 1, 1, 5 }, g.Valores.Select(x => x.Total));
			Assert.Equal("Carla Dias", g.Valores[4].SerieName);

			Assert.Equal(5, DataService.GetDataSourceGrafico(2025, false, true, true, true, true, Todos, true, false, Inicio, Fim).Valores.Count);
		}

		[Fact]
		public void GetProfessoresComMaisFaltas_ranks_teachers()
		{
			var g = DataService.GetProfessoresComMaisFaltas(2025, Todos, true, true, Inicio, Fim);

			// Marta's 8 joins regular Português (Ana 2 plus four FP) and vocational Matemática
			// (two FI). Rui's 4 is Ana's and Carla's regular Matemática.
			Assert.Equal(new[] { ("Marta Reis", 8), ("Rui Sousa", 4), ("Sara Nunes", 1) }, Series(g));
			Assert.Equal((2.0, 4.0), (g.Valores[0].DicValues["FI"], g.Valores[0].DicValues["FP"]));
		}

		[Fact]
		public void No_counted_absence_type_gives_empty_charts()
		{
			// RJ and RI have no count column, so alone they count nothing, as no type does.
			foreach (var nenhum in new[] { new List<DataService.Info.TipoFalta>(), new List<DataService.Info.TipoFalta> { RJ, RI } })
			{
				Assert.Empty(DataService.GetDataSourceGrafico(2025, true, true, true, true, true, nenhum, true, true, Inicio, Fim).Valores);
				Assert.Empty(DataService.GetAnoComMaisFaltas(2025, nenhum, true, true, Inicio, Fim).Valores);
				Assert.Empty(DataService.GetTurmasComMaisFaltas(2025, nenhum, true, true, Inicio, Fim).Valores);
				Assert.Empty(DataService.GetDisciplinasComMaisFaltas(2025, nenhum, true, true, Inicio, Fim).Valores);
				Assert.Empty(DataService.GetAlunosComMaisFaltas(2025, nenhum, true, true, Inicio, Fim).Valores);
				Assert.Empty(DataService.GetProfessoresComMaisFaltas(2025, nenhum, true, true, Inicio, Fim).Valores);
			}
		}

		[Fact]
		public void Without_the_vocational_part_no_vocational_row_or_series_appears()
		{
			var config = ApplicationHelper.GetFromApplication().Config;
			// Config is one shared instance, so finally restores it for the other tests of the
			// fixture.
			config.TemProfissional = false;
			try
			{
				Assert.All(DataService.GetDisciplinas(Inicio, Fim, 2025), x => Assert.Equal(AppItem.EnsinoBasico, x.App));
				Assert.Equal(2, DataService.GetDocentes(Inicio, Fim, 2025).Count);
				// Carla keeps only her regular Matemática FI and FD.
				Assert.Equal(2, DataService.GetAlunosComMaisFaltas(2025, Todos, true, true, Inicio, Fim).Valores.Single(x => x.SerieName == "Carla Dias").Total);
			}
			finally
			{
				config.TemProfissional = true;
			}
		}

		[Fact]
		public void GetSplittedList_splits_in_order_into_chunks_of_count()
		{
			var partes = DataService.GetSplittedList(Enumerable.Range(1, 4500), 2000);

			// 4500 items in chunks of 2000 give 2000, 2000 and the 500 left, in order, and an
			// empty input gives no chunk.
			Assert.Equal(new[] { 2000, 2000, 500 }, partes.Select(x => x.Count));
			Assert.Equal(Enumerable.Range(1, 4500), partes.SelectMany(x => x));
			Assert.Empty(DataService.GetSplittedList(new int[0], 2000));
		}
	}
}
