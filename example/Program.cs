/*
 * Runs the library once from the command line: it points SQL at the folder's .db files, prints
 * each absence row that GetDisciplinas gives for the school year and dates, then prints the
 * students ranked by absences of the six counted types.
 */
using EnsinoBasico;
using EstatisticaFaltas;
using InovarMais.Core;
using SqlServer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static EstatisticaFaltas.DataService.Info.TipoFalta;

namespace Example
{
	/// <summary>
	/// The library's start: example/ folder-with-the-.db-files school-year first-day last-day.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			var pasta = Path.GetFullPath(args[0]);
			var anoL = int.Parse(args[1]);
			// Dates are parsed with the invariant culture, so a form like 2025-10-06 reads the
			// same on any machine.
			var st = DateTime.Parse(args[2], CultureInfo.InvariantCulture);
			var fn = DateTime.Parse(args[3], CultureInfo.InvariantCulture);

			SQL.Provider = SqlServerFactory.Instance;
			// SQL.Q puts each database's name in {0}, so Ensino opens <folder>/Ensino.db.
			SQL.ConnectionString = "Data Source=" + Path.Combine(pasta, "{0}.db");
			// The vocational part is queried only when its database file is in the folder.
			ApplicationHelper.GetFromApplication().Config.TemProfissional = File.Exists(Path.Combine(pasta, "Profissional.db"));

			Console.WriteLine("Faltas");
			foreach (var f in DataService.GetDisciplinas(st, fn, anoL))
				Console.WriteLine($"{f.Processo} {f.Aluno} | {f.Ano} | {f.Turma} | {f.Disciplina} | {f.Tipo} | {f.DataFalta:yyyy-MM-dd} | {f.App}");

			// As the tests show, the two true flags rank students with the most absences first and
			// keep every student instead of five.
			var g = DataService.GetAlunosComMaisFaltas(anoL, new List<DataService.Info.TipoFalta> { FI, FM, FD, FJ, FP, TPC }, true, true, st, fn);
			Console.WriteLine();
			Console.WriteLine(g.Titulo);
			foreach (var v in g.Valores)
				Console.WriteLine($"{v.SerieName} | {string.Join(" ", v.DicValues.Select(x => x.Key + " " + x.Value))} | Total {v.Total}");
		}
	}
}
