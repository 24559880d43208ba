// Stand-in for the host's data layer base entity (InovarDal.IdentOrmModel.EntidadeAuditada) and its save
// helpers (InovarDal): an auto-increment Id and the audit columns; Save inserts when Id is 0, else updates.
using System;
using System.Data;
using ServiceStack.OrmLite;

namespace InovarDal.IdentOrmModel
{
    public abstract class EntidadeAuditada
    {
        public int Id { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}

namespace InovarDal
{
    using InovarDal.IdentOrmModel;

    public static class EntidadeAuditadaExtensions
    {
        public static void Save(this EntidadeAuditada entity, IDbConnection db, string user)
        {
            if (entity.Id == 0)
            {
                entity.CreatedBy = user;
                entity.CreatedOn = DateTime.Now;
                entity.Id = OrmLiteConnectionExtensions.Insert(db, entity);
            }
            else
            {
                entity.ModifiedBy = user;
                entity.ModifiedOn = DateTime.Now;
                OrmLiteConnectionExtensions.Update(db, entity);
            }
        }

        public static void Save(this IDbConnection db, EntidadeAuditada entity, string user)
        {
            entity.Save(db, user);
        }
    }
}
