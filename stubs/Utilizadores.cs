// Stand-ins for the host's users and audit text (InovarServices.InovarMembership,
// InovarServices.GLOBAL_.UtilizadorService and UtilService): users and roles are rows of the Utilizador table.
using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarDal.IdentDataConnection;

namespace InovarServices
{
    public static class InovarMembership
    {
        public static Dictionary<int, string> GetAllUsersIdName()
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Query<(int Id, string Nome)>("SELECT Id, Nome FROM Utilizador").ToDictionary(x => x.Id, x => x.Nome);
            }
        }

        public static List<int> GetPkUtilizadoresByRole(string role)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Query<int>("SELECT Id FROM Utilizador WHERE Role = @role", new { role }).AsList();
            }
        }
    }
}

namespace InovarServices.GLOBAL_
{
    public static class UtilizadorService
    {
        public static Dictionary<int, string> HashNomesUtilizadores(IEnumerable<int> ids)
        {
            var wanted = ids.ToList();
            return InovarMembership.GetAllUsersIdName().Where(x => wanted.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
        }
    }

    public static class UtilService
    {
        /// <summary>Audit text of the user and the ip, cut to maxLength.</summary>
        public static string BuildBySubSonic(string user, string ip, int maxLength)
        {
            string text = user + " (" + ip + ")";
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
