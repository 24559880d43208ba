// Stand-ins for the host's school calendar (InovarServices.EnsinoBasico): the active school year (it starts in
// September), that year's holidays from the Feriado table, and AddWorkDays over weekends and holidays.
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarDal.IdentDataConnection;

namespace InovarServices.EnsinoBasico
{
    public class AnoLectivoService
    {
        public int GetAnoLectivoActivo(int idEscola)
        {
            DateTime today = DateTime.Today;
            return today.Month >= 9 ? today.Year : today.Year - 1;
        }
    }

    public static class FeriadosService
    {
        public static Dictionary<DateTime, string> DaFeriadosAnoLetivoGuardadosAsDictionary(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Query<(DateTime Data, string Descricao)>("SELECT Data, Descricao FROM Feriado WHERE AnoLetivo = @anoLetivo", new { anoLetivo })
                    .GroupBy(x => x.Data.Date).ToDictionary(x => x.Key, x => x.First().Descricao);
            }
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>Moves by the number of work days (backwards when negative), skipping weekends and holidays.</summary>
        public static DateTime AddWorkDays(this DateTime date, int days, Dictionary<DateTime, string> feriados)
        {
            int step = Math.Sign(days);
            for (int left = Math.Abs(days); left > 0;)
            {
                date = date.AddDays(step);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday && !feriados.ContainsKey(date.Date))
                {
                    left--;
                }
            }
            return date;
        }
    }
}
