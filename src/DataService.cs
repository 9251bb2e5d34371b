/*
 * Builds absence statistics for one school year from two course databases, reached through
 * BdItem.Ensino and BdItem.Profissional, with names looked up in BdItem.DataEnsino. GetDisciplinas
 * and GetDocentes return flat lists of Info, one entry per absence record. When
 * Config.TemProfissional is true, the vocational entries are appended after the regular ones. The
 * chart methods come in pairs: each regular method builds a grouped count query, turns each row
 * into a GraphInfo.DataSource, calls its Profissional twin when TemProfissional is true, merges
 * series by label, then sorts by Total and keeps five unless allData is set. GetSplittedList cuts
 * long id lists into chunks so the IN clauses stay bounded.
 */
using EnsinoBasico;
using EstatisticaFaltas.Graficos;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace EstatisticaFaltas
{
	/// <summary>
	/// Holds no fields. Every method is static and loads the d_nomeanoescolar year lookup for
	/// itself instead of sharing one, so methods can be called in any order.
	/// </summary>
	public class DataService
	{
		#region Listagem Global

		/// <summary>
		/// One absence record as returned by GetDisciplinas and GetDocentes. The queries alias
		/// their columns to these property names (HoraTermo becomes HoraFim, FK_TipoFalta becomes
		/// Tipo), so a renamed property needs the matching alias renamed in every query that fills
		/// it.
		/// </summary>
		public class Info
		{
			/// <summary>
			/// Values 1 to 6 are the fk_tipofalta ids tested by the count(case fk_tipofalta when n
			/// ...) expressions in the chart queries, e.g. FI is 1 and TPC is 6. RJ and RI (100,
			/// 101) match none of those expressions; only GetDisciplinas produces them, on entries
			/// it adds itself.
			/// </summary>
			public enum TipoFalta
			{
				FI = 1,
				FM = 2,
				FD = 3,
				FJ = 4,
				FP = 5,
				TPC = 6,
				/// <summary>
				/// RJ and RI entries are created in GetDisciplinas, one entry per unit of the RJ
				/// and RI columns returned by the M_EstatutoAlunoSumarioRecupera queries.
				/// </summary>
				RJ = 100,
				RI = 101
			}
			
			/// <summary>
			/// Set from i.NumeroProcesso by GetDisciplinas only; GetDocentes selects no column for
			/// it.
			/// </summary>
			public int Processo { get; set; }
			
			public string Aluno { get; set; }
			
			/// <summary>
			/// Filled only by GetDocentes, from D_Professor.PK_Professor in both of its queries.
			/// </summary>
			public int IdDocente { get; set; }

			public string Docente { get; set; }

			/// <summary>
			/// Key into the d_nomeanoescolar lookup. Each method indexes that lookup with it, so a
			/// year id that is absent from the lookup makes the Dictionary indexer throw
			/// KeyNotFoundException.
			/// </summary>
			public int IdAno { get; set; }

			public int IdTurma { get; set; }

			/// <summary>
			/// For vocational entries this value is remapped after the query. It becomes the
			/// regular c_disciplina key with the same NomeExtenso when one exists, and otherwise
			/// the vocational key plus 10000.
			/// </summary>
			public int IdDisciplina { get; set; }

			/// <summary>
			/// Read from FK_TipoFalta, so ids 1 to 6 land on the members with those values.
			/// GetDisciplinas also sets RJ or RI on the extra entries it adds.
			/// </summary>
			public TipoFalta Tipo { get; set; }

			/// <summary>
			/// No query selects this. It is set afterwards to the d_nomeanoescolar short name with
			/// " ano" removed.
			/// </summary>
			public string Ano { get; set; }

			/// <summary>
			/// Arrives as m_turma.designacao and is then overwritten with the year short name
			/// (minus " ano"), a space and that designation; e.g. lookup "7 ano" and designation
			/// "B" give "7 B".
			/// </summary>
			public string Turma { get; set; }

			public string Disciplina { get; set; }

			/// <summary>
			/// Set after loading: AppItem.EnsinoBasico for entries read from BdItem.Ensino and
			/// AppItem.Profissional for entries read from BdItem.Profissional. This lets callers
			/// tell the two sources apart in the merged list.
			/// </summary>
			public AppItem App { get; set; }

			/// <summary>
			/// Only GetDisciplinas selects start and end times, with HoraTermo aliased as HoraFim.
			/// In its vocational query both times come from M_TempoTipoFalta.
			/// </summary>
			public string HoraInicio { get; set; }

			public string HoraFim { get; set; }

			public DateTime DataFalta { get; set; }

			/// <summary>
			/// Filled only by the vocational query in GetDisciplinas, through left outer joins, so
			/// entries with no linked module carry null here and in DesignacaoModulo.
			/// </summary>
			public string CodigoModulo { get; set; }

			public string DesignacaoModulo { get; set; }
		}

		#region Por Disciplinas

		/// <summary>
		/// Returns one Info per absence from st.Date to fn.Date in school year anoL, with student,
		/// discipline, class and times. Regular entries come first. When TemProfissional is true,
		/// vocational entries are appended, extended with RI and RJ entries built from
		/// M_EstatutoAlunoSumarioRecupera, and their discipline ids are remapped to regular ones by
		/// name. The result is an empty list, not null, when nothing matches.
		/// </summary>
		public static List<Info> GetDisciplinas(DateTime st, DateTime fn, int anoL)
		{
			// Because PK_MatriculaFalta is in the distinct column list, separate absence records
			// stay apart even when every other selected column matches. anoL is written into the
			// text as a number, while the dates go in as parameters. i_identaluno is reached by a
			// three-part name built from the database name that SQL.GetBdName returns.
			var nome = "select distinct i.NumeroProcesso Processo, i.nome Aluno, fk_ano IdAno, PK_Disciplina IdDisciplina, " + Environment.NewLine +
							   "NomeExtenso Disciplina, FK_TipoFalta Tipo, m_turma.designacao Turma, PK_MatriculaFalta, Pk_Turma IdTurma, HoraInicio, HoraTermo HoraFim, DataFalta " + Environment.NewLine +
							   "from m_turma" + Environment.NewLine +
               "join m_ofertacurricular on pk_turma = fk_turma" + Environment.NewLine +
               "join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular" + Environment.NewLine +
               "join C_Disciplina on FK_Disciplina = PK_Disciplina" + Environment.NewLine +
               "join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular" + Environment.NewLine +
               "join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno" + Environment.NewLine +
               "join M_Matricula m on lm.FK_Matricula = PK_Matricula" + Environment.NewLine +
               "join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula" + Environment.NewLine +
               "join " + SQL.GetBdName(BdItem.DataEnsino) + ".dbo.i_identaluno i on m.FK_Aluno = PK_IdentAluno " + Environment.NewLine +
							 "where anolectivo = " + anoL + " and M_MatriculaFalta.DataFalta between @st and @fn ";

			// Both bounds are passed as .Date, so any time of day on st or fn is dropped; e.g. fn
			// at 16:45 becomes midnight of that day. SQL between includes both ends.
			var dt = SQL.Q(BdItem.Ensino, nome, SQL.Parameter<DateTime>("st", st.Date),
																		 SQL.Parameter<DateTime>("fn", fn.Date));
			// A null typed list is replaced by an empty one, so the ForEach and AddRange below
			// need no null check.
			var list = dt.ToTypedList<Info>();
			if (list == null)
				list = new List<Info>();

			// Maps year id to short name for building Ano and Turma. isnull turns a missing short
			// name into "", so the Replace calls below never run on a null string, which would
			// throw NullReferenceException.
			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, isnull(NomeAbreviadoParaTurma, '') NomeAbreviadoParaTurma  from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");

			// Regular entries are labelled here. Vocational entries get the same labelling later,
			// in the same pass as their id remapping.
			list.ForEach(x =>
			{
				// Replace removes every " ano" occurrence; e.g. "10 ano" becomes "10".
				x.Ano = dAnos[x.IdAno].Replace(" ano", "");
				x.Turma = dAnos[x.IdAno].Replace(" ano", "") + " " + x.Turma;
				// Marks the entry as coming from BdItem.Ensino, so it stays identifiable after the
				// vocational entries are appended.
				x.App = AppItem.EnsinoBasico;
			});

			// Vocational data is read only when Config.TemProfissional is true; otherwise the
			// regular list is returned alone.
			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				// Same shape as the regular query, with these differences: absences come from
				// M_LinhaMatriculaFalta with times from M_TempoTipoFalta, and the discipline is
				// reached through c_distribuicaocurricular. Module code and name come through left
				// joins, so entries without a module are kept. PK_LinhaMatriculaFalta is selected
				// so the recovery rows below can be matched back to it.
				nome = "select distinct i.NumeroProcesso Processo, i.nome Aluno, fk_ano IdAno, PK_Disciplina IdDisciplina, " + Environment.NewLine +
							   "NomeExtenso Disciplina, FK_TipoFalta Tipo, m_turma.designacao Turma, PK_LinhaMatriculaFalta, Pk_Turma IdTurma, M_TempoTipoFalta.HoraInicio, " + Environment.NewLine +
							   "M_TempoTipoFalta.HoraTermo HoraFim, DataFalta, C_ModuloCurricular.Codigo CodigoModulo, C_ModuloCurricular.designacao DesignacaoModulo" + Environment.NewLine +
							   "from m_turma" + Environment.NewLine +
							   "join m_ofertacurricular on pk_turma = fk_turma" + Environment.NewLine +
							   "join c_distribuicaocurricular on fk_distribuicaocurricular = pk_distribuicaocurricular" + Environment.NewLine +
							   "join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular" + Environment.NewLine +
							   "join C_Disciplina on FK_Disciplina = PK_Disciplina" + Environment.NewLine +
							   "join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular" + Environment.NewLine +
							   "join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno" + Environment.NewLine +
							   "join M_Matricula m on FK_Matricula = PK_Matricula" + Environment.NewLine +
							   "join M_LinhaMatriculaFalta on PK_LinhaMatricula = fk_linhamatricula" + Environment.NewLine +
							   "join M_TempoTipoFalta on M_LinhaMatriculaFalta.PK_LinhaMatriculaFalta = M_TempoTipoFalta.FK_LinhaMatriculaFalta" + Environment.NewLine +
							   "left outer join p_professorsumario on pk_professorsumario = M_TempoTipoFalta.fk_professorsumario" + Environment.NewLine +
							   "left outer join M_DistribuicaoModulo on pk_distribuicaomodulo = fk_distribuicaomodulo" + Environment.NewLine +
							   "left outer join c_modulocurricular on pk_modulocurricular = fk_modulocurricular" + Environment.NewLine +
							   "join " + SQL.GetBdName(BdItem.DataEnsino) + ".dbo.i_identaluno i on m.FK_Aluno = PK_IdentAluno" + Environment.NewLine +
							   "where anolectivo = @anoL and DataFalta between @st and @fn ";

				// Here anoL is bound as the @anoL parameter. dt is reused and now holds the
				// vocational rows that the SelectToDT lookups below search.
				dt = SQL.Q(BdItem.Profissional, nome, SQL.Parameter<int>("anoL", anoL), SQL.Parameter<DateTime>("st", st.Date),
																			SQL.Parameter<DateTime>("fn", fn.Date));
				var list2 = dt.ToTypedList<Info>();
				if (list2 == null)
					list2 = new List<Info>();

				// The distinct ids of the vocational M_LinhaMatriculaFalta rows; they fill the IN
				// lists of the two recovery queries.
				var faltasComJustificacao = dt.Distinct("PK_LinhaMatriculaFalta");

				// With no vocational entries there is nothing to extend or remap, so the whole
				// block is skipped and the regular list is returned unchanged.
				if (list2.Any())
				{
					if (faltasComJustificacao.Any())
					{
						// IN lists are cut into chunks of at most 2000 ids; e.g. 4500 ids give
						// chunks of 2000, 2000 and 500. Each chunk runs both recovery queries.
						var splittedFalta = GetSplittedList(faltasComJustificacao, 2000);
						if (splittedFalta.Any())
						{
							foreach (var idsFaltas in splittedFalta)
							{
								//medidas
								//limitadas
								var limitadas = SQL.Q(BdItem.Profissional, "select min(fk_linhamatriculafalta) fk_linhamatriculafalta, faltasjustificadasrecupera RJ, faltasinjustificadasrecupera RI, PK_EstatutoAlunoProvasRecuperacao \r\n" +
									"                                      from M_EstatutoAlunoSumarioRecupera \r\n" +
									"                                      join M_EstatutoAlunoProvasRecuperacao on fk_medidarecuperacao = pk_EstatutoAlunoProvasRecuperacao \r\n" +
									"                                      where fk_linhamatriculafalta in (" + string.Join(", ", idsFaltas) + ")\r\n" +
									"                                      group by faltasjustificadasrecupera, faltasinjustificadasrecupera, PK_EstatutoAlunoProvasRecuperacao", SQL.EmptyParam);

								// Same grouping for records linked through
								// M_EstatutoAlunoMedidasCorrectivas. Both result tables go through
								// the same expansion below, and both add to list2.
								var correctivas = SQL.Q(BdItem.Profissional, "select min(fk_linhamatriculafalta) fk_linhamatriculafalta, faltasjustificadasrecupera RJ, faltasinjustificadasrecupera RI, Pk_EstatutoAlunoMedidasCorrectivas\r\n" +
									"                                        from M_EstatutoAlunoSumarioRecupera\r\n" +
									"                                        join M_EstatutoAlunoMedidasCorrectivas on fk_mediacorretiva = pk_EstatutoAlunoMedidasCorrectivas\r\n" +
									"                                        where fk_linhamatriculafalta in (" + string.Join(", ", idsFaltas) + ")\r\n" +
									"                                        group by faltasjustificadasrecupera, faltasinjustificadasrecupera, Pk_EstatutoAlunoMedidasCorrectivas", SQL.EmptyParam);

								// For each grouped row, the vocational rows whose
								// PK_LinhaMatriculaFalta equals the tagged id are pulled from dt.
								// A tagged id with no match adds nothing.
								foreach (var linha in limitadas.Rows)
								{
									// The filter text compares PK_LinhaMatriculaFalta with the id
									// read from this row. The matches are typed as Info so that
									// the first one can act as the template for the extra entries.
									var lf = UiExtensions.SelectToDT(dt, "PK_LinhaMatriculaFalta = " + ((DataRow)linha).Try("fk_linhamatriculafalta", 0)).ToTypedList<Info>();
									if (lf.Any())
									{
										// Adds one RI entry per unit of the RI count, each made by
										// DeepClone from the first match with only Tipo changed.
										// E.g. RI 2 and RJ 1 add two RI entries and then one RJ
										// entry. A count of 0 adds none, because the loop starts
										// at 1.
										for (int i = 1; i <= ((DataRow)linha).Try("RI", 0); i++)
										{
											var al = lf.First().DeepClone();
											al.Tipo = Info.TipoFalta.RI;
											list2.Add(al);
										}


										// The RJ entries for a grouped row are added after its RI
										// entries, using the same template.
										for (int i = 1; i <= ((DataRow)linha).Try("RJ", 0); i++)
										{
											var al = lf.First().DeepClone();
											al.Tipo = Info.TipoFalta.RJ;
											list2.Add(al);
										}
									}
								}


								// Rows from the second query are expanded in exactly the same way.
								// A tagged id that appears in both results gains entries from
								// each.
								foreach (var linha in correctivas.Rows)
								{
									var lf = UiExtensions.SelectToDT(dt, "PK_LinhaMatriculaFalta = " + ((DataRow)linha).Try("fk_linhamatriculafalta", 0)).ToTypedList<Info>();
									if (lf.Any())
									{
										for (int i = 1; i <= ((DataRow)linha).Try("RI", 0); i++)
										{
											var al = lf.First().DeepClone();
											al.Tipo = Info.TipoFalta.RI;
											list2.Add(al);
										}


										for (int i = 1; i <= ((DataRow)linha).Try("RJ", 0); i++)
										{
											var al = lf.First().DeepClone();
											al.Tipo = Info.TipoFalta.RJ;
											list2.Add(al);
										}
									}
								}
							}
						}
					}

					// Looks up the regular discipline key for each distinct vocational discipline
					// name. Single quotes are doubled so each name forms a valid SQL string
					// literal, and null names become "". list2 is known to be non-empty here, so
					// the IN list has at least one name. Because this runs after the expansion,
					// the RI and RJ entries are remapped too.
					var dt3 = SQL.Q(BdItem.Ensino, "select pk_disciplina, nomeextenso from c_disciplina where nomeextenso in (" + string.Join(", ", list2.Select(x => "'" + (x.Disciplina ?? "").Replace("'", "''") + "'").Distinct()) + ")", SQL.EmptyParam);
					// Maps name to regular key. When c_disciplina holds the same NomeExtenso under
					// several keys, the first key read is kept and later ones fall into the empty
					// branch.
					var discIds = new Dictionary<string, int>();
					foreach (DataRow r in dt3.Rows)
					{
						var disc = r.Try("nomeextenso");
						var discPk = r.Try("pk_disciplina", 0);

						if (discIds.ContainsKey(disc))
						{

						}
						else
							discIds[disc] = discPk;
					}

                    // Vocational entries are remapped, labelled and flagged with
                    // AppItem.Profissional in a single pass, so the +10000 offset below is applied
                    // once per entry.
                    list2.ForEach(x =>
					{
						// The second argument to Try is the value used when the name has no
						// regular key; e.g. vocational key 7 with an unmatched name becomes 10007,
						// which keeps it apart from regular keys below 10000.
						x.IdDisciplina = discIds.Try(x.Disciplina, x.IdDisciplina + 10000);
						x.Ano = dAnos[x.IdAno].Replace(" ano", "");
						x.Turma = dAnos[x.IdAno].Replace(" ano", "") + " " + x.Turma;
						x.App = AppItem.Profissional;
					});

					//junta os do profissional
					list.AddRange(list2);
				}
			}

			// The list holds the regular entries followed by any vocational ones.
			return list;

		}

		#endregion

		#region Por Docente

		/// <summary>
		/// Returns one Info per absence in the period, together with the teacher linked to it;
		/// student, time and module fields are not selected. Regular and vocational teachers are
		/// found by different joins: through the summary presence table for regular data, and
		/// through the summary referenced by M_TempoTipoFalta for vocational data. Vocational
		/// entries are appended and remapped as in GetDisciplinas when TemProfissional is true.
		/// </summary>
		public static List<Info> GetDocentes(DateTime st, DateTime fn, int anoL)
		{
            // An absence is tied to the P_professorsumario row with the same turn offer, date and
            // start time; an absence with no such summary is dropped by the inner join. The
            // derived table PA takes the smallest Pk_ProfessorPresenteSumario per summary, so a
            // summary with several present teachers yields only the teacher whose presence key is
            // lowest.
            var nome = "\r\nselect fk_ano IdAno, PK_Disciplina IdDisciplina, NomeExtenso Disciplina, FK_TipoFalta Tipo, m_turma.designacao Turma, PK_MatriculaFalta, Pk_Turma IdTurma,\r\n" +
                "D.PK_Professor IdDocente, D.Nome Docente\r\n" +
                "from m_turma\r\n" +
                "join m_ofertacurricular on pk_turma = fk_turma\r\n" +
                "join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular\r\n" +
                "join C_Disciplina on FK_Disciplina = PK_Disciplina\r\n" +
                "join M_OfertaTurno ot on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
                "join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
                "join M_MatriculaFalta F on PK_LinhaMatricula = fk_linhamatricula\r\n" +
                "join P_professorsumario S on PK_OfertaTurno = S.FK_OfertaTurno and F.DataFalta = S.DataSumario and F.HoraInicio = S.HoraInicio\r\n" +
                "left join (\r\nselect min(Pk_ProfessorPresenteSumario) Pk, FK_ProfessorSumario\r\n" +
                "from P_ProfessorPresenteSumario P\r\n" +
                "group by FK_ProfessorSumario) PA on S.PK_ProfessorSumario = PA.FK_ProfessorSumario\r\n" +
                "join P_ProfessorPresenteSumario P on P.PK_ProfessorPresenteSumario = PA.Pk\r\n" +
                "join " + SQL.GetBdName(BdItem.DataEnsino) + ".dbo.D_Professor D" +
                " on P.FK_Professor = PK_Professor\r\nwhere anolectivo = @anoL and F.DataFalta between @st and @fn ";

			// anoL is bound as @anoL, and the date bounds lose their time of day as in
			// GetDisciplinas.
			var dt = SQL.Q(BdItem.Ensino, nome, SQL.Parameter<int>("anoL", anoL), SQL.Parameter<DateTime>("st", st.Date),
																		 SQL.Parameter<DateTime>("fn", fn.Date));
			var list = dt.ToTypedList<Info>();
			if (list == null)
				list = new List<Info>();

			// Same year lookup as in GetDisciplinas; isnull gives "" for a missing short name so
			// Replace does not run on null.
			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, isnull(NomeAbreviadoParaTurma, '') NomeAbreviadoParaTurma from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");

			list.ForEach(x =>
			{
				x.Ano = dAnos[x.IdAno].Replace(" ano", "");
				x.Turma = dAnos[x.IdAno].Replace(" ano", "") + " " + x.Turma;
				// Marks these entries as regular before the vocational ones are appended.
				x.App = AppItem.EnsinoBasico;
			});

			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				// Vocational teachers come from the P_ProfessorSumario row that each
				// M_TempoTipoFalta references. distinct includes pk_linhamatriculafalta, so
				// repeated rows for the same M_LinhaMatriculaFalta row and teacher collapse into
				// one unless another selected column, such as Tipo, differs.
				nome = "select distinct d.pk_professor IdDocente, d.nome Docente, fk_ano IdAno, PK_Disciplina IdDisciplina, NomeExtenso Disciplina, FK_TipoFalta Tipo, m_turma.designacao Turma, pk_linhamatriculafalta, Pk_Turma IdTurma\r\n" +
					"from m_turma\r\n" +
						"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
					"join c_distribuicaocurricular on fk_distribuicaocurricular = pk_distribuicaocurricular\r\n" +
						"join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular\r\n" +
					"join C_Disciplina on FK_Disciplina = PK_Disciplina\r\n" +
						"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
					"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
						"join M_LinhaMatriculaFalta f on PK_LinhaMatricula = fk_linhamatricula\r\n" +
						"join M_TempoTipoFalta t on f.PK_LinhaMatriculaFalta = t.FK_LinhaMatriculaFalta\r\n" +
						"join P_ProfessorSumario s on t.FK_ProfessorSumario = PK_ProfessorSumario\r\n" +
						"join " + SQL.GetBdName(BdItem.DataEnsino) + ".dbo.D_Professor d" +
						" on s.FK_Professor = PK_Professor\r\nwhere anolectivo = " + anoL + " and DataFalta between @st and @fn ";

				// dt now holds the vocational rows. A null typed list is replaced by an empty one,
				// which leaves the regular list as the result.
				dt = SQL.Q(BdItem.Profissional, nome, SQL.Parameter<int>("anoL", anoL), SQL.Parameter<DateTime>("st", st.Date),
																			SQL.Parameter<DateTime>("fn", fn.Date));

				var list2 = dt.ToTypedList<Info>();
				if (list2 == null)
					list2 = new List<Info>();

				if (list2.Any())
				{
					// Builds the same name lookup as in GetDisciplinas. Names are not made
					// distinct here, so a name can repeat in the IN list; SQL returns the same
					// rows either way.
					var dt3 = SQL.Q(BdItem.Ensino, "select pk_disciplina, nomeextenso from c_disciplina where nomeextenso in (" + string.Join(", ", list2.Select(x => "'" + (x.Disciplina ?? "").Replace("'", "''") + "'")) + ")", SQL.EmptyParam);
					var discIds = new Dictionary<string, int>();
					foreach (DataRow r in dt3.Rows)
					{
						var disc = r.Try("nomeextenso");
						var discPk = r.Try("pk_disciplina", 0);

						if (discIds.ContainsKey(disc))
						{

						}
						else
							discIds[disc] = discPk;
					}

					// Same remapping as in GetDisciplinas: the regular key by name, or else the
					// vocational key plus 10000, followed by the year labels and
					// AppItem.Profissional.
					list2.ForEach(x =>
					{
						x.IdDisciplina = discIds.Try(x.Disciplina, x.IdDisciplina + 10000);
						x.Ano = dAnos[x.IdAno].Replace(" ano", "");
						x.Turma = dAnos[x.IdAno].Replace(" ano", "") + " " + x.Turma;
						x.App = AppItem.Profissional;
					});

					//junta os do profissional
					list.AddRange(list2);
				}
			}

			// Regular entries come before the vocational ones.
			return list;
		}

		#endregion

		#region Gráfico Comparativo

		/// <summary>
		/// Builds a chart whose series are combinations of the chosen dimensions (year, class,
		/// discipline, student, teacher). Each series carries per-type counts for the selected
		/// types and a Total summed over them. When TemProfissional is true, vocational series from
		/// GetDataSourceGraficoProfissional, called with the same arguments, are merged by label.
		/// The result is sorted by Total in the requested direction and cut to five unless allData
		/// is set.
		/// </summary>
		public static GraphInfo GetDataSourceGrafico(int anoL, bool anos, bool turmas, bool disciplinas, bool alunos, bool professores, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			// The chart object exists before any early return, so callers get a GraphInfo with an
			// empty Valores list rather than null.
			var g = new GraphInfo();
			g.Titulo = "Gráfico parametrizável";
			g.TipoGrafico = GraphInfo.Tipo.Flexivel;
			g.Valores = new List<GraphInfo.DataSource>();

			// A selection with no counted type (none, or only RJ/RI, which no column counts) would
			// make the Todas sum "()", which is invalid SQL. An empty chart is returned first.
			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			// select serves as both the selected columns and the group by list, so each flag adds
			// columns that are shown and grouped on at once. The label order is fixed further down
			// and does not follow this list.
			List<string> select = new List<string>();
			List<string> joins = new List<string>();

			if (anos)
				select.Add("FK_Ano");

			// Class grouping includes FK_Ano because the class label is built from the year name
			// plus designacao, even when anos is false.
			if (turmas)
				select.Add("pk_turma, designacao, FK_Ano");

			if (disciplinas)
			{
				select.Add("NomeExtenso");
				// The base FROM does not reach discipline names, so this flag adds the matrix and
				// discipline joins; the other flags add their joins the same way.
				joins.Add(" join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular join C_Disciplina on FK_Disciplina = PK_Disciplina ");
			}

			if (alunos)
			{
				select.Add("FK_Aluno");
				// M_Matricula supplies FK_Aluno. Student names are fetched from BdItem.DataEnsino
				// by id after the query.
				joins.Add(" join M_Matricula on FK_Matricula = PK_Matricula ");
			}

			if (professores)
			{
				select.Add("FK_Professor");
				// Every M_OfertaProfessor row of a turn offer repeats that offer's absence rows,
				// so one absence counts once for each teacher linked to the offer.
				joins.Add(" join M_OfertaProfessor op on PK_OfertaTurno = op.FK_OfertaTurno ");
			}

			// column gathers one count per selected type, in the order FI, FJ, FP, FD, TPC, FM
			// whatever the order of tiposFalta. Their sum becomes Todas and the sort key; e.g.
			// tiposFalta {FJ, FI} gives count(... when 1 ...) + count(... when 4 ...).
			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");


			// top(5) is left out when allData is set. FI to TPC are selected in every case so each
			// row can be read by column name. The where clause keeps only the selected
			// fk_tipofalta ids, so the counts for unselected types come back as 0.
			var query = "select " + (allData ? "" : "top(5)") + " " + string.Join(", ", select) + ", \r\n" +
				"(" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula\r\n" +
				string.Join(Environment.NewLine, joins) + "\r\n" +

				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by " + string.Join(", ", select) + "\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");


			// The year is bound as @anoL and both dates are passed as .Date, so the period runs
			// from midnight of inicio to midnight of fim inclusive.
			var dt = SQL.Q(BdItem.Ensino, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			// Year names for labels. A FK_Ano missing from this lookup makes the indexer in the
			// loop throw KeyNotFoundException.
			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, NomeAbreviadoParaTurma  from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");
			// Stays empty unless students are grouped on and the query returned rows.
			Dictionary<int, string> dAlunos = new Dictionary<int, string>();


			// The row check means the IN list always has at least one id. The ids come from the
			// grouped result, so only students who appear in the chart are looked up.
			if (alunos && dt.Rows.Count > 0)
			{
				dAlunos = SQL.Q(BdItem.DataEnsino, "select pk_identaluno, Nome from i_identaluno where pk_identaluno in (" +
					string.Join(", ", dt.Distinct("FK_Aluno").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_identaluno", "Nome");
			}

			Dictionary<int, string> dProfessores = new Dictionary<int, string>();


			// Same guard for teacher names, using the distinct fk_professor values from the
			// result.
			if (professores && dt.Rows.Count > 0)
			{
				dProfessores = SQL.Q(BdItem.DataEnsino, "select pk_professor, Nome from d_professor where pk_professor in (" +
					string.Join(", ", dt.Distinct("fk_professor").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_professor", "Nome");
			}

			// Each grouped row becomes one DataSource. DicValues gets keys only for the selected
			// types, and the merge below relies on this when it adds by key.
			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				// Total is read from Todas, the same sum the query ordered by, so the later sort
				// on Total agrees with the SQL order for the regular rows.
				int total = row.Try("Todas", 0);
				string serieName = "";

				// When turmas is also set, the class label below replaces this year label.
				if (anos)
				{
					int ano = row.Try("FK_Ano", 0);
					serieName = dAnos[ano];
				}

				if (turmas)
				{
					// E.g. year name "7" and designacao "B" give the label "7 B".
					int ano = row.Try("FK_Ano", 0);
					string tur = row.Try("designacao");
					serieName = dAnos[ano] + " " + tur;
				}

				// Label parts are joined with spaces in a fixed order: year or class, discipline,
				// student, teacher. E.g. turmas plus disciplinas gives "7 B D1" for discipline
				// "D1".
				List<string> dados = new List<string>();
				if (!string.IsNullOrEmpty(serieName))
					dados.Add(serieName);
				if (disciplinas)
					dados.Add(row.Try("NomeExtenso"));
				if (alunos)
				{
					var alunoId = row.Try("FK_Aluno", 0);
					// dAlunos was filled from the ids in these same rows, so the lookup fails only
					// when i_identaluno has no row for an id.
					dados.Add(dAlunos[alunoId]);
				}

				if (professores)
				{
					var profId = row.Try("FK_Professor", 0);
					dados.Add(dProfessores[profId]);
				}

				// With FI and FJ selected, each series carries two values plus its Total.
				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = string.Join(" ", dados),
					DicValues = l,
					Total = total
				});
			}

			// A vocational series whose label matches adds its per-type counts and its total to the
			// regular one. Any other series is appended as a new entry.
			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				// Called with identical arguments, so its series use the same label scheme and can
				// match regular series by SerieName.
				var create = DataService.GetDataSourceGraficoProfissional(anoL, anos, turmas, disciplinas, alunos, professores, tiposFalta, ordenacaoDesc, allData, inicio, fim);
				foreach (var ds in create.Valores)
				{
					// Series are matched by exact label text. FirstOrDefault takes the first
					// regular series with that label, so when two regular groups share a label,
					// only the first absorbs the vocational counts.
					var d = g.Valores.FirstOrDefault(x => x.SerieName == ds.SerieName);
					if (d != null)
					{
						// Each selected key exists in both DicValues because both were built from
						// the same tiposFalta. E.g. regular FI 3, Total 3 plus vocational FI 2,
						// Total 2 gives FI 5, Total 5.
						if (tiposFalta.Contains(Info.TipoFalta.FI))
							d.DicValues["FI"] += ds.DicValues["FI"];
						if (tiposFalta.Contains(Info.TipoFalta.FJ))
							d.DicValues["FJ"] += ds.DicValues["FJ"];
						if (tiposFalta.Contains(Info.TipoFalta.FP))
							d.DicValues["FP"] += ds.DicValues["FP"];
						if (tiposFalta.Contains(Info.TipoFalta.FD))
							d.DicValues["FD"] += ds.DicValues["FD"];
						if (tiposFalta.Contains(Info.TipoFalta.FM))
							d.DicValues["FM"] += ds.DicValues["FM"];
						if (tiposFalta.Contains(Info.TipoFalta.TPC))
							d.DicValues["TPC"] += ds.DicValues["TPC"];
						d.Total += ds.Total;
					}
					else
						g.Valores.Add(ds);
				}
			}


			// Sorting comes after the merge because merged totals can change the order. Ties keep
			// their insertion order, since LINQ OrderBy is stable.
			if (ordenacaoDesc)
				g.Valores = g.Valores.OrderByDescending(x => x.Total).ToList();
			else
				g.Valores = g.Valores.OrderBy(x => x.Total).ToList();
			
			// With allData false, each source returned at most five rows, so up to ten series are
			// cut back to five here. E.g. five regular series plus three unmatched vocational ones
			// leave the top five of eight.
			if (!allData)
				g.Valores = g.Valores.Take(5).ToList();

			return g;
		}

		/// <summary>
		/// Vocational counterpart for BdItem.Profissional. Absences come from M_LinhaMatriculaFalta
		/// joined to M_TempoTipoFalta, disciplines are reached through C_DistribuicaoCurricular and
		/// teachers through M_ProfessorTurno. Series are returned in SQL order without merging or
		/// re-sorting, and the chart is empty when the query yields no rows.
		/// </summary>
		public static GraphInfo GetDataSourceGraficoProfissional(int anoL, bool anos, bool turmas, bool disciplinas, bool alunos, bool professores, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = "Gráfico parametrizável";
			g.TipoGrafico = GraphInfo.Tipo.Flexivel;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> select = new List<string>();
			List<string> joins = new List<string>();

			if (anos)
				select.Add("FK_Ano");

			if (turmas)
				select.Add("pk_turma, designacao, FK_Ano");

			if (disciplinas)
			{
				select.Add("NomeExtenso");
				// Vocational disciplines hang off C_DistribuicaoCurricular, so that table is
				// joined before the matrix and discipline tables.
				joins.Add(" join C_DistribuicaoCurricular on FK_DistribuicaoCurricular = PK_DistribuicaoCurricular join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular " +
					" join C_Disciplina on FK_Disciplina = PK_Disciplina ");
			}

			if (alunos)
			{
				select.Add("FK_Aluno");
				joins.Add(" join M_Matricula on FK_Matricula = PK_Matricula ");
			}

			if (professores)
			{
				select.Add("FK_Professor");
				// Teachers here come from M_ProfessorTurno under alias op. Its rows repeat
				// absences once per teacher, as in the regular query.
				joins.Add(" join M_ProfessorTurno op on PK_OfertaTurno = op.FK_OfertaTurno ");
			}

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");


			// The base FROM joins each M_LinhaMatriculaFalta row to its M_TempoTipoFalta rows, so
			// a row with several time rows is counted once per time row.
			var query = "select " + (allData ? "" : "top(5)") + " " + string.Join(", ", select) + ", \r\n" +
				"(" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_LinhaMatriculaFalta lmf on lm.PK_LinhaMatricula = lmf.FK_LinhaMatricula\r\n" +
				"join M_TempoTipoFalta tmp on lmf.PK_LinhaMatriculaFalta = tmp.FK_LinhaMatriculaFalta\r\n" +
				string.Join(Environment.NewLine, joins) + "\r\n" +

				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by " + string.Join(", ", select) + "\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");


			var dt = SQL.Q(BdItem.Profissional, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));
			// Stopping here when there are no rows keeps the name lookups below from being built
			// with an empty IN list.
			if (dt.Rows.Count == 0)
				return g;

			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, NomeAbreviadoParaTurma  from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");
			Dictionary<int, string> dAlunos = new Dictionary<int, string>();


			if (alunos)
			{
				dAlunos = SQL.Q(BdItem.DataEnsino, "select pk_identaluno, Nome from i_identaluno where pk_identaluno in (" +
					string.Join(", ", dt.Distinct("FK_Aluno").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_identaluno", "Nome");
			}

			Dictionary<int, string> dProfessores = new Dictionary<int, string>();


			if (professores)
			{
				dProfessores = SQL.Q(BdItem.DataEnsino, "select pk_professor, Nome from d_professor where pk_professor in (" +
					string.Join(", ", dt.Distinct("fk_professor").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_professor", "Nome");
			}

			// Rows are converted exactly as in GetDataSourceGrafico, so a label built here equals
			// the regular label whenever the same year, class, discipline, student or teacher
			// names appear in both.
			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				string serieName = "";

				if (anos)
				{
					int ano = row.Try("FK_Ano", 0);
					serieName = dAnos[ano];
				}

				if (turmas)
				{
					int ano = row.Try("FK_Ano", 0);
					string tur = row.Try("designacao");
					serieName = dAnos[ano] + " " + tur;
				}

				List<string> dados = new List<string>();
				if (!string.IsNullOrEmpty(serieName))
					dados.Add(serieName);
				if (disciplinas)
					dados.Add(row.Try("NomeExtenso"));
				if (alunos)
				{
					var alunoId = row.Try("FK_Aluno", 0);
					dados.Add(dAlunos[alunoId]);
				}

				if (professores)
				{
					var profId = row.Try("FK_Professor", 0);
					dados.Add(dProfessores[profId]);
				}

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = string.Join(" ", dados),
					DicValues = l,
					Total = total
				});
			}

			return g;

		}

		/// <summary>
		/// Chart of absences per school year. There is one series per FK_Ano, labelled with its
		/// d_nomeanoescolar name, with per-type counts for the selected types and Total as their
		/// sum. Vocational years from GetAnoComMaisFaltasProfissional are merged by label, then the
		/// list is sorted by Total and trimmed to five unless allData is set.
		/// </summary>
		public static GraphInfo GetAnoComMaisFaltas(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			// The title follows the sort direction: descending gives the "mais" title and
			// ascending the "menos" one.
			g.Titulo = ordenacaoDesc ? "Anos com mais faltas" : "Anos com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.AnosComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			// Same column building as in GetDataSourceGrafico: one count per selected type, summed
			// into Todas and used for the ordering.
			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			// Grouped only by FK_Ano, so all of a year's absences across every class fold into one
			// row.
			var query = "select " + (allData ? "" : "top(5)") + " FK_Ano, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by FK_Ano\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Ensino, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			// A FK_Ano that is absent here makes the indexer in the loop throw
			// KeyNotFoundException.
			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, NomeAbreviadoParaTurma  from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");

			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				// The label comes from the same d_nomeanoescolar table in BdItem.DataEnsino that
				// the vocational method reads, so the same year id gives the same label in both
				// and their series merge.
				int ano = row.Try("FK_Ano", 0);

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = dAnos[ano],
					DicValues = l,
					Total = total
				});
			}


			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				// Vocational years that match a label add their counts to the regular series;
				// years with no match are appended.
				var create = DataService.GetAnoComMaisFaltasProfissional(anoL, tiposFalta, ordenacaoDesc, allData, inicio, fim);
				foreach (var ds in create.Valores)
				{
					var d = g.Valores.FirstOrDefault(x => x.SerieName == ds.SerieName);
					if (d != null)
					{
						if (tiposFalta.Contains(Info.TipoFalta.FI))
							d.DicValues["FI"] += ds.DicValues["FI"];
						if (tiposFalta.Contains(Info.TipoFalta.FJ))
							d.DicValues["FJ"] += ds.DicValues["FJ"];
						if (tiposFalta.Contains(Info.TipoFalta.FP))
							d.DicValues["FP"] += ds.DicValues["FP"];
						if (tiposFalta.Contains(Info.TipoFalta.FD))
							d.DicValues["FD"] += ds.DicValues["FD"];
						if (tiposFalta.Contains(Info.TipoFalta.FM))
							d.DicValues["FM"] += ds.DicValues["FM"];
						if (tiposFalta.Contains(Info.TipoFalta.TPC))
							d.DicValues["TPC"] += ds.DicValues["TPC"];
						d.Total += ds.Total;
					}
					else
						g.Valores.Add(ds);
				}
			}

			// Sorted after the merge, so a year can move up when its vocational counts are added;
			// e.g. regular 40 and vocational 25 for one year give 65.
			if (ordenacaoDesc)
				g.Valores = g.Valores.OrderByDescending(x => x.Total).ToList();
			else
				g.Valores = g.Valores.OrderBy(x => x.Total).ToList();

			if (!allData)
				g.Valores = g.Valores.Take(5).ToList();

			return g;
		}

		/// <summary>
		/// Per-year chart over BdItem.Profissional, with absences from M_LinhaMatriculaFalta and
		/// M_TempoTipoFalta. It neither merges nor re-sorts, and it returns an empty chart when the
		/// query gives no rows.
		/// </summary>
		public static GraphInfo GetAnoComMaisFaltasProfissional(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Anos com mais faltas" : "Anos com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.AnosComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			// The counts run over the joined rows, so every M_TempoTipoFalta row of an absence
			// counts separately.
			var query = "select " + (allData ? "" : "top(5)") + " FK_Ano, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_LinhaMatriculaFalta lmf on lm.PK_LinhaMatricula = lmf.FK_LinhaMatricula\r\n" +
				"join M_TempoTipoFalta tmp on lmf.PK_LinhaMatriculaFalta = tmp.FK_LinhaMatriculaFalta\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio  and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by FK_Ano\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Profissional, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));
			// Returning here also skips loading the year lookup when nothing was found.
			if (dt.Rows.Count == 0)
				return g;

			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, NomeAbreviadoParaTurma  from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");

			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				int ano = row.Try("FK_Ano", 0);

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = dAnos[ano],
					DicValues = l,
					Total = total
				});
			}

			return g;
		}

		/// <summary>
		/// Chart of absences per class. Series are grouped by pk_turma, designacao and FK_Ano and
		/// labelled with the year name, a space and the class designation. Vocational classes from
		/// the Profissional twin merge by that label, and sorting and trimming follow as in the
		/// other charts.
		/// </summary>
		public static GraphInfo GetTurmasComMaisFaltas(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Turmas com mais faltas" : "Turmas com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.TurmasComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			// Grouping by pk_turma keeps two classes with the same designation and year apart in
			// SQL. They still receive the same label, and during the vocational merge only the
			// first of them absorbs a matching vocational series.
			var query = "select " + (allData ? "" : "top(5)") + " pk_turma, designacao, FK_Ano, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by pk_turma, designacao, fk_ano\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Ensino, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			// isnull returns "" for a missing short name, which gives a label of a space followed
			// by the designation.
			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, isnull(NomeAbreviadoParaTurma, '') NomeAbreviadoParaTurma from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");

			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				int ano = row.Try("FK_Ano", 0);
				string tur = row.Try("designacao");

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = dAnos[ano] + " " + tur,
					DicValues = l,
					Total = total
				});
			}


			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				var create = DataService.GetTurmasComMaisFaltasProfissional(anoL, tiposFalta, ordenacaoDesc, allData, inicio, fim);
				foreach (var ds in create.Valores)
				{
					var d = g.Valores.FirstOrDefault(x => x.SerieName == ds.SerieName);
					if (d != null)
					{
						if (tiposFalta.Contains(Info.TipoFalta.FI))
							d.DicValues["FI"] += ds.DicValues["FI"];
						if (tiposFalta.Contains(Info.TipoFalta.FJ))
							d.DicValues["FJ"] += ds.DicValues["FJ"];
						if (tiposFalta.Contains(Info.TipoFalta.FP))
							d.DicValues["FP"] += ds.DicValues["FP"];
						if (tiposFalta.Contains(Info.TipoFalta.FD))
							d.DicValues["FD"] += ds.DicValues["FD"];
						if (tiposFalta.Contains(Info.TipoFalta.FM))
							d.DicValues["FM"] += ds.DicValues["FM"];
						if (tiposFalta.Contains(Info.TipoFalta.TPC))
							d.DicValues["TPC"] += ds.DicValues["TPC"];
						d.Total += ds.Total;
					}
					else
						g.Valores.Add(ds);
				}
			}

			if (ordenacaoDesc)
				g.Valores = g.Valores.OrderByDescending(x => x.Total).ToList();
			else
				g.Valores = g.Valores.OrderBy(x => x.Total).ToList();

			if (!allData)
				g.Valores = g.Valores.Take(5).ToList();

			return g;
		}

		/// <summary>
		/// Per-class counts over BdItem.Profissional with the same label format. This method has no
		/// early return on an empty result, so it loads the year lookup and leaves Valores empty.
		/// </summary>
		public static GraphInfo GetTurmasComMaisFaltasProfissional(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Turmas com mais faltas" : "Turmas com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.TurmasComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			var query = "select " + (allData ? "" : "top(5)") + " pk_turma, designacao, FK_Ano, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_LinhaMatriculaFalta lmf on lm.PK_LinhaMatricula = lmf.FK_LinhaMatricula\r\n" +
				"join M_TempoTipoFalta tmp on lmf.PK_LinhaMatriculaFalta = tmp.FK_LinhaMatriculaFalta\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by pk_turma, designacao, fk_ano\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Profissional, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			var dAnos = SQL.Q(BdItem.DataEnsino, "select PK_NomeAnoEscolar, isnull(NomeAbreviadoParaTurma, '') NomeAbreviadoParaTurma from d_nomeanoescolar", SQL.EmptyParam).ToDictionary("PK_NomeAnoEscolar", "NomeAbreviadoParaTurma");

			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				int ano = row.Try("FK_Ano", 0);
				string tur = row.Try("designacao");

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = dAnos[ano] + " " + tur,
					DicValues = l,
					Total = total
				});
			}

			return g;
		}

		/// <summary>
		/// Chart of absences per discipline name. Grouping by NomeExtenso makes disciplines that
		/// share a name across classes or matrices count together, and that name is both the series
		/// label and the merge key for vocational results.
		/// </summary>
		public static GraphInfo GetDisciplinasComMaisFaltas(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Disciplinas com mais faltas" : "Disciplinas com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.DisciplinasComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			// Because the grouping is on the name rather than the discipline key, two keys that
			// share one name form a single series.
			var query = "select " + (allData ? "" : "top(5)") + " NomeExtenso, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular\r\n" +
				"join C_Disciplina on FK_Disciplina = PK_Disciplina\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by NomeExtenso\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Ensino, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);

				// The label is NomeExtenso as returned; no name lookup is needed.
				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = row.Try("NomeExtenso"),
					DicValues = l,
					Total = total
				});
			}

			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				var create = DataService.GetDisciplinasComMaisFaltasProfissional(anoL, tiposFalta, ordenacaoDesc, allData, inicio, fim);
				foreach (var ds in create.Valores)
				{
					var d = g.Valores.FirstOrDefault(x => x.SerieName == ds.SerieName);
					if (d != null)
					{
						if (tiposFalta.Contains(Info.TipoFalta.FI))
							d.DicValues["FI"] += ds.DicValues["FI"];
						if (tiposFalta.Contains(Info.TipoFalta.FJ))
							d.DicValues["FJ"] += ds.DicValues["FJ"];
						if (tiposFalta.Contains(Info.TipoFalta.FP))
							d.DicValues["FP"] += ds.DicValues["FP"];
						if (tiposFalta.Contains(Info.TipoFalta.FD))
							d.DicValues["FD"] += ds.DicValues["FD"];
						if (tiposFalta.Contains(Info.TipoFalta.FM))
							d.DicValues["FM"] += ds.DicValues["FM"];
						if (tiposFalta.Contains(Info.TipoFalta.TPC))
							d.DicValues["TPC"] += ds.DicValues["TPC"];
						d.Total += ds.Total;
					}
					else
						g.Valores.Add(ds);
				}
			}

			if (ordenacaoDesc)
				g.Valores = g.Valores.OrderByDescending(x => x.Total).ToList();
			else
				g.Valores = g.Valores.OrderBy(x => x.Total).ToList();

			if (!allData)
				g.Valores = g.Valores.Take(5).ToList();

			return g;
		}

		/// <summary>
		/// Per-discipline counts over BdItem.Profissional, with disciplines reached through
		/// C_DistribuicaoCurricular. The chart is empty when no rows come back; merging and final
		/// ordering are left to GetDisciplinasComMaisFaltas.
		/// </summary>
		public static GraphInfo GetDisciplinasComMaisFaltasProfissional(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Disciplinas com mais faltas" : "Disciplinas com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.DisciplinasComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			var query = "select " + (allData ? "" : "top(5)") + " NomeExtenso, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join C_DistribuicaoCurricular on FK_DistribuicaoCurricular = PK_DistribuicaoCurricular  \r\n" +
				"join C_MatrizCurricular on FK_MatrizCurricular = PK_MatrizCurricular\r\n" +
				"join C_Disciplina on FK_Disciplina = PK_Disciplina\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_LinhaMatriculaFalta lmf on lm.PK_LinhaMatricula = lmf.FK_LinhaMatricula\r\n" +
				"join M_TempoTipoFalta tmp on lmf.PK_LinhaMatriculaFalta = tmp.FK_LinhaMatriculaFalta\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by NomeExtenso\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Profissional, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			if (dt.Rows.Count == 0)
				return g;

			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = row.Try("NomeExtenso"),
					DicValues = l,
					Total = total
				});
			}

			return g;
		}

		/// <summary>
		/// Chart of absences per student, grouped by FK_Aluno from M_Matricula and labelled with
		/// the name from i_identaluno in BdItem.DataEnsino. Vocational students are merged by name,
		/// so a vocational student whose name equals a regular student's name is added to that
		/// regular student's series.
		/// </summary>
		public static GraphInfo GetAlunosComMaisFaltas(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Alunos com mais faltas" : "Alunos com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.AlunosComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			// M_Matricula is joined after the absence tables to reach FK_Aluno. Grouping by
			// FK_Aluno counts a student's absences across all of their classes and disciplines in
			// the year.
			var query = "select " + (allData ? "" : "top(5)") + " FK_Aluno, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula\r\n" +
				"join M_Matricula on FK_Matricula = PK_Matricula\r\n" +

				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by FK_Aluno\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Ensino, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			// Names are fetched only when rows exist, so the IN list is never empty. When there
			// are no rows the regular conversion is skipped, but the vocational merge below still
			// runs.
			if (dt.Rows.Count > 0)
			{
				var qs = string.Join(", ", dt.Distinct("FK_Aluno").Select(x => x.ToString()));
				var dt2 = SQL.Q(BdItem.DataEnsino, "select pk_identaluno, Nome from i_identaluno where pk_identaluno in (" + qs + ")", SQL.EmptyParam);
				var d = dt2.ToDictionary("pk_identaluno", "Nome");
				foreach (DataRow row in dt.Rows)
				{
					var l = new Dictionary<string, double>();
					if (tiposFalta.Contains(Info.TipoFalta.FI))
						l["FI"] = row.Try("FI", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FJ))
						l["FJ"] = row.Try("FJ", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FP))
						l["FP"] = row.Try("FP", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FD))
						l["FD"] = row.Try("FD", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FM))
						l["FM"] = row.Try("FM", 0);
					if (tiposFalta.Contains(Info.TipoFalta.TPC))
						l["TPC"] = row.Try("TPC", 0);

					if (tiposFalta.Contains(Info.TipoFalta.RJ))
						l["RJ"] = row.Try("RJ", 0);
					if (tiposFalta.Contains(Info.TipoFalta.RI))
						l["RI"] = row.Try("RI", 0);

					int total = row.Try("Todas", 0);
					int pk = row.Try("FK_Aluno", 0);

					g.Valores.Add(new GraphInfo.DataSource()
					{
						SerieName = d[pk].Replace("'", "'"),
						DicValues = l,
						Total = total
					});
				}

			}

			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				// Vocational series are merged by student name, as in the other charts.
				var create = DataService.GetAlunosComMaisFaltasProfissional(anoL, tiposFalta, ordenacaoDesc, allData, inicio, fim);
				foreach (var ds in create.Valores)
				{
					var d = g.Valores.FirstOrDefault(x => x.SerieName == ds.SerieName);
					if (d != null)
					{
						if (tiposFalta.Contains(Info.TipoFalta.FI))
							d.DicValues["FI"] += ds.DicValues["FI"];
						if (tiposFalta.Contains(Info.TipoFalta.FJ))
							d.DicValues["FJ"] += ds.DicValues["FJ"];
						if (tiposFalta.Contains(Info.TipoFalta.FP))
							d.DicValues["FP"] += ds.DicValues["FP"];
						if (tiposFalta.Contains(Info.TipoFalta.FD))
							d.DicValues["FD"] += ds.DicValues["FD"];
						if (tiposFalta.Contains(Info.TipoFalta.FM))
							d.DicValues["FM"] += ds.DicValues["FM"];
						if (tiposFalta.Contains(Info.TipoFalta.TPC))
							d.DicValues["TPC"] += ds.DicValues["TPC"];
						d.Total += ds.Total;
					}
					else
						g.Valores.Add(ds);
				}
			}

			if (ordenacaoDesc)
				g.Valores = g.Valores.OrderByDescending(x => x.Total).ToList();
			else
				g.Valores = g.Valores.OrderBy(x => x.Total).ToList();

			if (!allData)
				g.Valores = g.Valores.Take(5).ToList();

			return g;
		}

		/// <summary>
		/// Per-student counts over BdItem.Profissional, with M_Matricula joined after the
		/// M_TempoTipoFalta rows. The chart is empty when no rows come back; otherwise student
		/// names from i_identaluno become the labels.
		/// </summary>
		public static GraphInfo GetAlunosComMaisFaltasProfissional(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Alunos com mais faltas" : "Alunos com menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.AlunosComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			var query = "select " + (allData ? "" : "top(5)") + " FK_Aluno, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"\r\n" +
				"join M_LinhaMatriculaFalta lmf on lm.PK_LinhaMatricula = lmf.FK_LinhaMatricula\r\n" +
				"join M_TempoTipoFalta tmp on lmf.PK_LinhaMatriculaFalta = tmp.FK_LinhaMatriculaFalta\r\n" +
				"\r\n" +
				"join M_Matricula on FK_Matricula = PK_Matricula\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by FK_Aluno\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Profissional, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			if (dt.Rows.Count == 0)
				return g;

			var d = SQL.Q(BdItem.DataEnsino, "select pk_identaluno, Nome from i_identaluno where pk_identaluno in (" + string.Join(", ", dt.Distinct("FK_Aluno").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_identaluno", "Nome");
			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				int pk = row.Try("FK_Aluno", 0);

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = d[pk].Replace("'", "'"),
					DicValues = l,
					Total = total
				});
			}

			return g;
		}

		/// <summary>
		/// Chart of absences per teacher. Regular absences count toward every teacher listed in
		/// M_OfertaProfessor for the turn offer, so one absence adds to each of them. Labels are
		/// names from d_professor, and vocational teachers merge by name.
		/// </summary>
		public static GraphInfo GetProfessoresComMaisFaltas(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Professores que marcam mais faltas" : "Professores que marcam menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.ProfessoresComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			// The join to M_OfertaProfessor repeats each absence row once per teacher before the
			// grouping by fk_professor.
			var query = "select " + (allData ? "" : "top(5)") + " fk_professor, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"join M_MatriculaFalta on PK_LinhaMatricula = fk_linhamatricula\r\n" +
				"join M_OfertaProfessor op on PK_OfertaTurno = op.FK_OfertaTurno\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by fk_professor\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Ensino, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			// The name lookup runs only when there are rows, which keeps its IN list non-empty.
			if (dt.Rows.Count > 0)
			{
				var d = SQL.Q(BdItem.DataEnsino, "select pk_professor, Nome from d_professor where pk_professor in (" + string.Join(", ", dt.Distinct("fk_professor").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_professor", "Nome");
				foreach (DataRow row in dt.Rows)
				{
					var l = new Dictionary<string, double>();
					if (tiposFalta.Contains(Info.TipoFalta.FI))
						l["FI"] = row.Try("FI", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FJ))
						l["FJ"] = row.Try("FJ", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FP))
						l["FP"] = row.Try("FP", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FD))
						l["FD"] = row.Try("FD", 0);
					if (tiposFalta.Contains(Info.TipoFalta.FM))
						l["FM"] = row.Try("FM", 0);
					if (tiposFalta.Contains(Info.TipoFalta.TPC))
						l["TPC"] = row.Try("TPC", 0);

					int total = row.Try("Todas", 0);
					int prof = row.Try("fk_professor", 0);

					g.Valores.Add(new GraphInfo.DataSource()
					{
						SerieName = d[prof].Replace("'", "'"),
						DicValues = l,
						Total = total
					});
				}
			}

			if (ApplicationHelper.GetFromApplication().Config.TemProfissional)
			{
				var create = DataService.GetProfessoresComMaisFaltasProfissional(anoL, tiposFalta, ordenacaoDesc, allData, inicio, fim);
				foreach (var ds in create.Valores)
				{
					var d = g.Valores.FirstOrDefault(x => x.SerieName == ds.SerieName);
					if (d != null)
					{
						if (tiposFalta.Contains(Info.TipoFalta.FI))
							d.DicValues["FI"] += ds.DicValues["FI"];
						if (tiposFalta.Contains(Info.TipoFalta.FJ))
							d.DicValues["FJ"] += ds.DicValues["FJ"];
						if (tiposFalta.Contains(Info.TipoFalta.FP))
							d.DicValues["FP"] += ds.DicValues["FP"];
						if (tiposFalta.Contains(Info.TipoFalta.FD))
							d.DicValues["FD"] += ds.DicValues["FD"];
						if (tiposFalta.Contains(Info.TipoFalta.FM))
							d.DicValues["FM"] += ds.DicValues["FM"];
						if (tiposFalta.Contains(Info.TipoFalta.TPC))
							d.DicValues["TPC"] += ds.DicValues["TPC"];
						d.Total += ds.Total;
					}
					else
						g.Valores.Add(ds);
				}
			}

			if (ordenacaoDesc)
				g.Valores = g.Valores.OrderByDescending(x => x.Total).ToList();
			else
				g.Valores = g.Valores.OrderBy(x => x.Total).ToList();

			if (!allData)
				g.Valores = g.Valores.Take(5).ToList();

			return g;
		}

		/// <summary>
		/// Vocational counterpart. The teacher is taken from the P_ProfessorSumario row that each
		/// M_TempoTipoFalta references, so each time row counts toward one teacher only. The chart
		/// is empty when no rows come back.
		/// </summary>
		public static GraphInfo GetProfessoresComMaisFaltasProfissional(int anoL, List<Info.TipoFalta> tiposFalta, bool ordenacaoDesc, bool allData,
			DateTime inicio, DateTime fim)
		{
			var g = new GraphInfo();
			g.Titulo = ordenacaoDesc ? "Professores que marcam mais faltas" : "Professores que marcam menos faltas";
			g.TipoGrafico = GraphInfo.Tipo.ProfessoresComMaisFaltas;
			g.Valores = new List<GraphInfo.DataSource>();

			if (!tiposFalta.Any(x => x != Info.TipoFalta.RJ && x != Info.TipoFalta.RI))
				return g;

			List<string> column = new List<string>();
			if (tiposFalta.Contains(Info.TipoFalta.FI))
				column.Add("count(case fk_tipofalta when 1 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FJ))
				column.Add("count(case fk_tipofalta when 4 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FP))
				column.Add("count(case fk_tipofalta when 5 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FD))
				column.Add("count(case fk_tipofalta when 3 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.TPC))
				column.Add("count(case fk_tipofalta when 6 then 1 else null end)");
			if (tiposFalta.Contains(Info.TipoFalta.FM))
				column.Add("count(case fk_tipofalta when 2 then 1 else null end)");

			var query = "select " + (allData ? "" : "top(5)") + " fk_professor, (" + string.Join(" + ", column) + ") Todas,\r\n" +
				"count(case fk_tipofalta when 1 then 1 else null end) FI,\r\n" +
				"count(case fk_tipofalta when 2 then 1 else null end) FM,\r\n" +
				"count(case fk_tipofalta when 3 then 1 else null end) FD,\r\n" +
				"count(case fk_tipofalta when 4 then 1 else null end) FJ,\r\n" +
				"count(case fk_tipofalta when 5 then 1 else null end) FP,\r\n" +
				"count(case fk_tipofalta when 6 then 1 else null end) TPC\r\n" +
				"from m_turma\r\n" +
				"join m_ofertacurricular on pk_turma = fk_turma\r\n" +
				"join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular\r\n" +
				"join M_LinhaMatricula lm on PK_OfertaTurno  = lm.FK_OfertaTurno\r\n" +
				"\r\n" +
				"join M_LinhaMatriculaFalta lmf on lm.PK_LinhaMatricula = lmf.FK_LinhaMatricula\r\n" +
				"join M_TempoTipoFalta tmp on lmf.PK_LinhaMatriculaFalta = tmp.FK_LinhaMatriculaFalta\r\n" +
				"\r\n" +
				"join P_ProfessorSumario s on tmp.FK_ProfessorSumario = PK_ProfessorSumario\r\n" +
				"where anolectivo = @anoL and datafalta between @inicio and @fim and fk_tipofalta in (" + string.Join(",", tiposFalta.Select(x => (int)x).ToList()) + ")\r\n" +
				"group by fk_professor\r\n" +
				"order by (" + string.Join(" + ", column) + ") " + (ordenacaoDesc ? "desc" : "asc");

			var dt = SQL.Q(BdItem.Profissional, query, SQL.Parameter<int>("anoL", anoL),
					SQL.Parameter<DateTime>("inicio", inicio.Date),
					SQL.Parameter<DateTime>("fim", fim.Date));

			if (dt.Rows.Count == 0)
				return g;

			// Names are loaded only for the teacher ids present in the result.
			var d = SQL.Q(BdItem.DataEnsino, "select pk_professor, Nome from d_professor where pk_professor in (" + string.Join(", ", dt.Distinct("fk_professor").Select(x => x.ToString())) + ")", SQL.EmptyParam).ToDictionary("pk_professor", "Nome");
			foreach (DataRow row in dt.Rows)
			{
				var l = new Dictionary<string, double>();
				if (tiposFalta.Contains(Info.TipoFalta.FI))
					l["FI"] = row.Try("FI", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FJ))
					l["FJ"] = row.Try("FJ", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FP))
					l["FP"] = row.Try("FP", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FD))
					l["FD"] = row.Try("FD", 0);
				if (tiposFalta.Contains(Info.TipoFalta.FM))
					l["FM"] = row.Try("FM", 0);
				if (tiposFalta.Contains(Info.TipoFalta.TPC))
					l["TPC"] = row.Try("TPC", 0);

				int total = row.Try("Todas", 0);
				int prof = row.Try("fk_professor", 0);

				g.Valores.Add(new GraphInfo.DataSource()
				{
					SerieName = d[prof].Replace("'", "'"),
					DicValues = l,
					Total = total
				});
			}

			return g;
		}

		#endregion

		#endregion
		#region Util
		/// <summary>
		/// Splits the input into consecutive chunks of count items, with a shorter last chunk; e.g.
		/// 4500 items with count 2000 give chunks at offsets 0, 2000 and 4000 of sizes 2000, 2000
		/// and 500. An empty input returns an empty list, because the loop test 0 &lt;= -1 fails at
		/// once.
		/// </summary>
		public static List<List<T>> GetSplittedList<T>(IEnumerable<T> list, int count = 2000)
		{
			var result = new List<List<T>>();
			// The input is materialised once, so GetRange can slice it and a lazy sequence is
			// enumerated only once.
			var list2 = list.ToList();
			for (var i = 0; i <= list2.Count - 1; i += count)
			{
				// The last chunk takes only what is left; at i 4000 of 4500 items, min(2000, 500)
				// is 500.
				var itemCount = new List<int> { count, list2.Count - i }.Min();
				result.Add(list2.GetRange(i, itemCount));
			}

			return result;
		}
		#endregion
	}
}
