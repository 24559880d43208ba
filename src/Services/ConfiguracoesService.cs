/*
 * Reads and writes the settings for Gestao Recursos: whether observations are mandatory
 * (ObsObrigatoria), the stored regulation file, and the list of Finalidades. Each public static
 * method opens its own connection through DBFactory. GetConfig and GetRegulamento only read, while
 * the save and delete methods write and stamp the username returned by RequisicoesService.GetUser.
 * The GestaoRecursosConfiguracoes table is treated as a single row: reads take the first row, and
 * saves insert one when none exists or otherwise update that row by its Id. File bytes live in
 * FileManagerService, and the settings row keeps only the file's id and name.
 */
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.GestaoRecursos.Services
{
    public class ConfiguracoesService
	{
        /// <summary>
        /// Builds a Configuracao from the first settings row plus every stored Finalidade, and
        /// always returns an Ok result.
        /// </summary>
        public static Result<Configuracao> GetConfig()
		{
            var config = new Configuracao();

            using (var cn = DBFactory.OpenDbConnection())
			{
                var dbOpcoes = cn.Select<GestaoRecursosConfiguracoes>().FirstOrDefault();

                // With no settings row, the returned Configuracao keeps its defaults, and stored
                // Finalidades are not read at all.
                if (dbOpcoes == null)
                    return Result<Configuracao>.FromOk(config);
                else
                {
                    config.Regulamento = new RegulamentoRequisicao
                    {
                        IdFicheiro = dbOpcoes.IdFicheiroRegulamento,
                        NomeFicheiro = dbOpcoes.NomeFicheiroRegulamento
                    };
                    config.ObsObrigatoria = dbOpcoes.ObsObrigatoria;

                    config.Finalidades = cn.Select<GestaoRecursosFinalidade>()
                        .Select(x => new FinalidadeRequisicao
                        {
                            Id = x.Id,
                            Descricao = x.Descricao,
                            Ativa = x.Ativa
                        }).ToList();

                    return Result<Configuracao>.FromOk(config);
                }
            }
		}
        /// <summary>
        /// Saves ObsObrigatoria and replaces the Finalidades list so that it matches opcoes. All
        /// writes share one transaction, so any exception rolls every one of them back and returns
        /// an error result.
        /// </summary>
        public static Result SaveOpcoes(Configuracao opcoes, string user, string ip)
        {
            if (opcoes == null) return Result.FromError();

            var username = RequisicoesService.GetUser(user, ip);

            using (var cn = DBFactory.OpenDbConnection())
            using (var trans = cn.OpenTransaction())
            {
                try
                {
                    var existente = cn.Select<GestaoRecursosConfiguracoes>().FirstOrDefault();
                    // A first-time insert sets only ObsObrigatoria, and the regulation fields stay
                    // unset until SaveRegulamento writes them.
                    if (existente == null)
                    {
                        existente = new GestaoRecursosConfiguracoes
                        {
                            ObsObrigatoria = opcoes.ObsObrigatoria
                        };
                        cn.Save(existente, username);
                    }
                    else
                    {
                        var update = new GestaoRecursosConfiguracoes
                        {
                            ObsObrigatoria = opcoes.ObsObrigatoria,
                        };

                        update.ModifiedBy = username;
                        update.ModifiedOn = DateTime.Now;

                        // The filter uses the Id of the row already read, because update is a
                        // fresh object whose own Id is not set.
                        cn.UpdateOnly(update, x => new { x.ObsObrigatoria, x.ModifiedBy, x.ModifiedOn }, x => x.Id == existente.Id);
                    }

                    var allFinalidades = cn.Select<GestaoRecursosFinalidade>();
                    // Only positive ids count as kept. For example, with stored ids 1, 2 and 3 and
                    // received items {Id 2, Id 0}, the list is [2], so 1 and 3 are deleted, 2 is
                    // updated and the Id 0 item is inserted. A null Finalidades list deletes every
                    // stored row.
                    var idsRecebidos = (opcoes.Finalidades ?? new List<FinalidadeRequisicao>()).Where(x => x.Id > 0).Select(x => x.Id).ToList();

                    foreach (var toDelete in allFinalidades.Where(x => !idsRecebidos.Contains(x.Id)).ToList())
                        cn.DeleteById<GestaoRecursosFinalidade>(toDelete.Id);

                    foreach (var f in opcoes.Finalidades ?? new List<FinalidadeRequisicao>())
                    {
                        // Id 0 marks a new Finalidade. Any other id updates the row with that id,
                        // and if no row has it, nothing is changed.
                        if (f.Id == 0)
                        {
                            var dbF = new GestaoRecursosFinalidade
                            {
                                Descricao = f.Descricao,
                                Ativa = f.Ativa
                            };

                            cn.Save(dbF, username);
                        }
                        else
                        {
                            var dbF = new GestaoRecursosFinalidade
                            {
                                Descricao = f.Descricao,
                                Ativa = f.Ativa
                            };

                            dbF.ModifiedBy = username;
                            dbF.ModifiedOn = DateTime.Now;

                            // The fresh object has no Id, so the row is chosen by f.Id, and only
                            // the description, the active flag and the audit fields are written.
                            cn.UpdateOnly(dbF, x => new { x.Descricao, x.Ativa, x.ModifiedBy, x.ModifiedOn }, x => x.Id == f.Id);
                        }
                    }

                    // Nothing is persisted until this commit. A return before it would leave the
                    // transaction uncommitted.
                    trans.Commit();
                    return Result.FromOk();
                }
                catch
                {
                    trans.Rollback();
                    return Result.FromError();
                }
            }
        }

        /// <summary>
        /// Returns the bytes of the regulation file. A missing or zero id and a file that
        /// FileManagerService cannot find both give the same error message.
        /// </summary>
        public static Result<byte[]> GetRegulamento()
        {
            using (var cn = DBFactory.OpenDbConnection())
            {
                int? idFicheiro = cn.GetScalar<GestaoRecursosConfiguracoes, int?>(x => x.IdFicheiroRegulamento);

                if (!idFicheiro.HasValue || idFicheiro.Value == 0)
                    return Result<byte[]>.FromError("Ficheiro não encontrado");

                var ficheiro = FileManagerService.TryGetFile(idFicheiro.Value);

                if (ficheiro != null)
                    return Result<byte[]>.FromOk(ficheiro);
                else
                    return Result<byte[]>.FromError("Ficheiro não encontrado");
            }
        }
        /// <summary>
        /// Stores the uploaded file, points the settings row at it, and returns the new file id.
        /// There is no transaction here: the file is saved before the row is inserted or updated.
        /// </summary>
        public static Result<int> SaveRegulamento(RegulamentoRequisicao regulamento, string user, string ip)
        {
            // An empty Ficheiro is rejected with an error result that has no message. A null
            // regulamento or a null Ficheiro throws here, before the try block.
            if (regulamento.Ficheiro.Length == 0) return Result<int>.FromError();

            var username = RequisicoesService.GetUser(user, ip);

            using (var cn = DBFactory.OpenDbConnection())
            {
                try
                {
                    //Save file
                    var newFile = FileManagerService.SaveFile(regulamento.NomeFicheiro, regulamento.Ficheiro);

                    //Save regulamento config
                    var existente = cn.Select<GestaoRecursosConfiguracoes>().FirstOrDefault();

                    // Same insert-or-update rule as SaveOpcoes, but only the regulation id, the
                    // name and the audit fields are written, so ObsObrigatoria is kept.
                    if (existente == null)
                    {
                        existente = new GestaoRecursosConfiguracoes
                        {
                            IdFicheiroRegulamento = newFile,
                            NomeFicheiroRegulamento = regulamento.NomeFicheiro
                        };
                        cn.Save(existente, username);
                    }
                    else
                    {
                        var update = new GestaoRecursosConfiguracoes
                        {
                            IdFicheiroRegulamento = newFile,
                            NomeFicheiroRegulamento = regulamento.NomeFicheiro
                        };

                        update.ModifiedBy = username;
                        update.ModifiedOn = DateTime.Now;

                        cn.UpdateOnly(update, x => new { x.IdFicheiroRegulamento, x.NomeFicheiroRegulamento, x.ModifiedBy, x.ModifiedOn }, x => x.Id == existente.Id);
                    }

                    return Result<int>.FromOk(newFile);
                }
                catch
                {
                    return Result<int>.FromError();
                }
            }
        }
        /// <summary>
        /// Clears the reference to the file in the settings, then deletes the file itself. Any
        /// exception from either step returns an error result.
        /// </summary>
        public static Result DeleteRegulamento(int idFicheiro, string user, string ip)
        {
            if (idFicheiro == 0) return Result.FromError();

            var username = RequisicoesService.GetUser(user, ip);

            using (var cn = DBFactory.OpenDbConnection())
            {
                try
                {
                    //Delete config
                    var update = new GestaoRecursosConfiguracoes
                    {
                        IdFicheiroRegulamento = null,
                        NomeFicheiroRegulamento = string.Empty
                    };

                    update.ModifiedBy = username;
                    update.ModifiedOn = DateTime.Now;

                    // Rows are matched by the file id, not by row Id. If no row references this
                    // file, nothing is updated, yet the file is still deleted below.
                    cn.UpdateOnly(update, x => new { x.IdFicheiroRegulamento, x.NomeFicheiroRegulamento, x.ModifiedBy, x.ModifiedOn }, x => x.IdFicheiroRegulamento == idFicheiro);

                    //Delete ficheiro
                    FileManagerService.DeleteFile(idFicheiro);

                    return Result.FromOk();
                }
                catch
                {
                    return Result.FromError();
                }
            }
        }
    }
}
