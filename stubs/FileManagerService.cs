// Stand-in for the host's file store (InovarServices.FileManagerService): files are rows of the Ficheiro table.
using System.Linq;
using Dapper;
using InovarDal.IdentDataConnection;

namespace InovarServices
{
    public static class FileManagerService
    {
        public static int SaveFile(string nome, byte[] conteudo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.ExecuteScalar<int>("INSERT INTO Ficheiro (Nome, Conteudo) VALUES (@nome, @conteudo); SELECT last_insert_rowid();", new { nome, conteudo });
            }
        }

        public static byte[] TryGetFile(int id)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Query<byte[]>("SELECT Conteudo FROM Ficheiro WHERE Id = @id", new { id }).FirstOrDefault();
            }
        }

        public static void DeleteFile(int id)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                db.Execute("DELETE FROM Ficheiro WHERE Id = @id", new { id });
            }
        }
    }
}
