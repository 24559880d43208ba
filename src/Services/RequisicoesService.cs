/*
 * Reads, creates, cancels and validates resource requisitions, and automatically rejects resource
 * lines that were not validated in time. Every method opens its own connection through DBFactory,
 * and no state is kept between calls. Reads go through Get, which joins each requisition to its
 * resource rows and folds the flat rows back into one model per requisition. Criar runs
 * CheckDisponibilidade before it writes, and it notifies only after the commit succeeds. The
 * expiry routine calls ValidarRequisicao once per pending line with notifications suppressed, then
 * sends a single expiry notice per requisition.
 */
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarMais.Core.Extensions.Collections;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Requisicao = InovarDal.IdentOrmModel.Requisicao;

namespace galnevex.Services.GestaoRecursos.Services
{
    public partial class RequisicoesService
    {
        #region Get

        /// <summary>
        /// Returns every requisition the user made in the school year, including cancelled and past
        /// ones. A zero user id returns an error without touching the database.
        /// </summary>
        public static Result<List<Models.Requisicao>> GetByRequisitante(int anoLetivo, int idUserRequisitante)
        {
            if (idUserRequisitante == 0)
                return Result<List<Models.Requisicao>>.FromError("");

            return Get(anoLetivo, idRequisitante: idUserRequisitante,
                apenasEmCurso: false, apenasAtivas: false);
        }

        /// <summary>
        /// Keeps only requisitions that are not cancelled. The resource filter is applied to the
        /// joined rows before grouping, so each returned requisition lists only the resources from
        /// model.Ids and not its other resources. A null model or an empty id list returns an
        /// error.
        /// </summary>
        public static Result<List<Models.Requisicao>> GetByRecursos(RequisicaoDisponibilidade model)
        {
            if (model == null || model.Ids.Count == 0)
                return Result<List<Models.Requisicao>>.FromError("");

            return Get(model.AnoLetivo, idsRecursos: model.Ids,
                apenasEmCurso: false, apenasAtivas: true);
        }

        /// <summary>
        /// Wraps the single id in a one-element array so the IN filter in Get handles it like the
        /// list form.
        /// </summary>
        public static Result<List<Models.Requisicao>> GetByRecurso(int anoLetivo, int idRecurso)
        {
            return Get(anoLetivo, idsRecursos: new int[] { idRecurso }, apenasEmCurso: false, apenasAtivas: true);
        }

        private class RecursoHelper
        {
            public int IdRecurso { get; set; }
            public string Nome { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
        }

        /// <summary>
        /// Flat shape for one joined row, matched to the selected columns by name. A requisition
        /// with three resources produces three of these with the same Id, and Get regroups them.
        /// </summary>
        private class RequisicaoHelper
        {
            public int Id { get; set; }
            public int IdRecurso { get; set; }
            public int IdPai { get; set; }
            public bool Desativado { get; set; }
            public bool IsRecurso { get; set; }
            public int AnoLetivo { get; set; }
            public string Nome { get; set; }
            public int IdUtilizador { get; set; }
            public string Observacao { get; set; }
            public DateTime? CreatedOn { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
            public bool RequerAutorizacao { get; set; }
            /// <summary>
            /// Holds the resource's own RequerAutorizacao, aliased in the select so it does not
            /// collide with the requisition column of the same name.
            /// </summary>
            public bool RecursoAutorizacao { get; set; }
            public bool RequerDevolucao { get; set; }
            public bool Cancelada { get; set; }
            public bool Aprovada { get; set; }
            /// <summary>
            /// Date of the approval decision from the left-joined approval table, separate from
            /// CreatedOn, which is the requisition's creation date.
            /// </summary>
            public DateTime? Data { get; set; }
            public int? IdAprovacao { get; set; }
            public string Motivo { get; set; }
            public int? IdFinalidade { get; set; }
            public string NomeFinalidade { get; set; }
            public int Quantidade { get; set; }
        }


        /// <summary>
        /// Shared query behind all the public readers. The optional filters are combined with AND,
        /// and a null or empty id list means that filter is skipped. A zero school year returns an
        /// error.
        /// </summary>
        private static Result<List<Models.Requisicao>> Get(
          int anoLetivo, 
          IEnumerable<int> idsRecursos = null,
          int? idRequisitante = null,
          bool apenasEmCurso = false, 
          bool apenasAtivas = true, 
          IEnumerable<int> idsRequisicoes = null)
        {
            if (anoLetivo == 0)
                return Result<List<Models.Requisicao>>.FromError("");

            var l = new List<Models.Requisicao>();

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Holds the named SQL parameters; a parameter is added only when its placeholder
                // is appended below.
                var dic = new Dictionary<string, Object>();
                dic.Add("anoLetivo", anoLetivo);

                // The inner joins to RequisicaoRecurso and Recurso drop requisitions that have no
                // resource rows. The left joins keep rows that have no approval yet or no purpose
                // set.
                var sql = new JoinSqlBuilder<Requisicao, Requisicao>()
                   .Join<Requisicao, RequisicaoRecurso>(x => x.Id, z => z.IdRequisicao)
                   .Join<RequisicaoRecurso, Recurso>(x => x.IdRecurso, z => z.Id)
                   .LeftJoin<RequisicaoRecurso, RequisicaoAprovacao>(x => x.IdAprovacao, z => z.Id)
                   .LeftJoin<Requisicao, GestaoRecursosFinalidade>(x => x.IdFinalidade, z => z.Id)
                   .SelectAll<Requisicao>()
                   .Select<RequisicaoRecurso>(x => new
                   { 
                       x.IdRecurso,
                       x.Quantidade,
                       x.IdAprovacao
                   })
                   .Select<Recurso>(x => new { 
                       x.Nome, x.IdPai, x.Desativado, x.IsRecurso, 
                       RecursoAutorizacao = x.RequerAutorizacao })
                   .Select<RequisicaoAprovacao>(x => new
                   {
                       x.Aprovada,
                       x.Motivo,
                       x.Data
                   })
                   .Select<GestaoRecursosFinalidade>(x => new
                   { 
                       NomeFinalidade = x.Descricao
                   })
                   .ToSql() + @" WHERE gr_Requisicao.AnoLetivo = @anoLetivo ";


                if (idsRecursos != null && idsRecursos.Any())
                {
                    // The ids are inlined as comma-separated text, not as parameters; for example
                    // {3, 7} becomes "IN (3,7)".
                    sql += String.Format(" AND gr_Recurso.Id IN ({0})", idsRecursos.ToCsv());
                }

                if (idsRequisicoes != null && idsRequisicoes.Any())
                {
                    sql += String.Format(" AND gr_Requisicao.Id IN ({0})", idsRequisicoes.ToCsv());
                }

                // Keeps only requisitions whose start is now or later, compared with the server
                // clock at query time.
                if (apenasEmCurso)
                {
                    sql += " AND @data <= gr_Requisicao.Inicio ";
                    dic.Add("data", DateTime.Now);
                }

                if (apenasAtivas)
                {
                    sql += " AND gr_Requisicao.Cancelada = 0 ";
                }

                if (idRequisitante.HasValue)
                {
                    sql += " AND gr_Requisicao.IdUtilizador = @idRequisitante ";
                    dic.Add("idRequisitante", idRequisitante.Value);
                }

                // Returns one row per requisition-resource pair.
                var list = db.SqlList<RequisicaoHelper>(sql, dic);

                // No matching rows counts as success and returns an empty list.
                if (list.Any() == false)
                    return Result<List<Models.Requisicao>>.FromOk(l);

                // Fetches the user names once for the distinct user ids, instead of looking them
                // up per row.
                var nomesUtilizadores = UtilizadorService.HashNomesUtilizadores(
                    list.Select(x => x.IdUtilizador).Distinct());

                // Grouping by Id rebuilds each requisition. The header fields come from the first
                // row because every row in a group carries the same gr_Requisicao columns. For
                // example, rows (5, resource 2) and (5, resource 9) become requisition 5 with two
                // RecursoSimples.
                foreach (var g in list.GroupBy(x => x.Id))
                {
                    var s = g.First();

                    // Requisitante falls back to an empty string when the name lookup has no entry
                    // for the user.
                    l.Add(new Models.Requisicao()
                    {
                        Id = s.Id,
                        Data = s.CreatedOn.Value,
                        AnoLetivo = s.AnoLetivo,
                        Inicio = s.Inicio,
                        Fim = s.Fim,
                        Cancelada = s.Cancelada,
                        IdUtilizador = s.IdUtilizador,
                        Requisitante = nomesUtilizadores.Try(s.IdUtilizador, ""),
                        Obs = s.Observacao,
                        Autorizacao = s.RequerAutorizacao,
                        Devolucao = s.RequerDevolucao,
                        IdFinalidade = s.IdFinalidade,
                        Finalidade = s.NomeFinalidade,
                        Recursos = g.Select(x => new RecursoSimples()
                        {
                            Id = x.IdRecurso,
                            Nome = x.Nome,
                            IdCategoria = x.IdPai,
                            Quantidade = x.Quantidade,
                            Autorizacao = x.RecursoAutorizacao,
                            IdAprovacao = x.IdAprovacao,
                            Aprovada = x.Aprovada,
                            Motivo = x.Motivo,
                            DataValidacao = x.Data
                        }).ToList()
                    });
                }

                return Result<List<Models.Requisicao>>.FromOk(l);
            }
        }

        /// <summary>
        /// Maps plain requisition rows without joins, so Requisitante and Finalidade stay unset.
        /// When recursos is given, every model gets that same list object; otherwise each gets its
        /// own empty list.
        /// </summary>
        private static List<Models.Requisicao> ToModels(List<Requisicao> list, List<RecursoSimples> recursos = null)
        {
            if (list != null && list.Any() == false)
                return new List<Models.Requisicao>();

            return list.Select(x => new Models.Requisicao()
            {
                Id = x.Id,
                Data = x.CreatedOn.Value,
                AnoLetivo = x.AnoLetivo,
                Inicio = x.Inicio,
                Fim = x.Fim,
                Cancelada = x.Cancelada,
                IdUtilizador = x.IdUtilizador,
                Obs = x.Observacao,
                Autorizacao = x.RequerAutorizacao,
                Devolucao = x.RequerDevolucao,
                Recursos = (recursos != null ? recursos : new List<RecursoSimples>())
            }).ToList();
        }

       

        #endregion

        #region Criar

        /// <summary>
        /// Runs in this order: input checks, the configured observation rule, availability, loading
        /// the resource flags, the transactional insert and then the notification. On success it
        /// returns the new requisition id.
        /// </summary>
        public static Result<int> Criar(CriarRequisicao model, string user, string ip)
        {
            if (model == null || model.Recursos == null || model.Recursos.Any() == false)
                return Result<int>.FromError("");

            var config = ConfiguracoesService.GetConfig();
            // The observation is enforced only when the configuration was read successfully and
            // the flag is on; if reading the configuration fails, the check is skipped.
            if (config.Success && config.Value.ObsObrigatoria && string.IsNullOrWhiteSpace(model.Obs))
                return Result<int>.FromError("A observação é obrigatória.");

            // Duplicates are removed only for the availability check and the flag lookup. The
            // insert loop below uses model.Recursos, so each entry still gets its own row.
            var ids = model.Recursos.Select(x => x.IdRecurso).Distinct().ToList();
            var disponibilidade = CheckDisponibilidade(new RecursoDisponibilidade { Ids = ids, Inicio = model.Inicio, Fim = model.Fim });
            // Passes on the availability message, which lists the names of the unavailable
            // resources.
            if (disponibilidade.Success == false)
                return Result<int>.FromError(disponibilidade.Message);

            var recursos = GetByIds_Internal(ids);
            var userfull = GetUser(user, ip);
            int idRequisicao;

            using (IDbConnection db = DBFactory.OpenDbConnection())
            using (IDbTransaction transaction = db.OpenTransaction())
            {
                try
                {
                    // A requisition requires authorization or return if any of its resources does;
                    // for example, resources A (no authorization) and B (authorization) give
                    // RequerAutorizacao = true.
                    var req = new Requisicao()
                    {
                        AnoLetivo = model.AnoLetivo,
                        IdUtilizador = model.IdUtilizador,
                        Inicio = model.Inicio,
                        Fim = model.Fim,
                        Observacao = model.Obs,
                        IdFinalidade = model.IdFinalidade,
                        Cancelada = false,
                        RequerAutorizacao = recursos.Any(x => x.RequerAutorizacao),
                        RequerDevolucao = recursos.Any(x => x.RequerDevolucao)
                    };
                    // The loop below reads req.Id, so this save must fill in the new id before the
                    // child rows are written.
                    db.Save(req, userfull);

                    foreach (var item in model.Recursos)
                    {
                        db.Save(new RequisicaoRecurso() { IdRequisicao = req.Id, IdRecurso = item.IdRecurso, Quantidade = item.Quantidade }, userfull);
                    }

                    // The header and all resource rows are committed together.
                    transaction.Commit();
                    idRequisicao = req.Id;
                }
                catch
                {
                    // Any exception undoes both the header and the resource rows, and no
                    // notification is sent.
                    transaction.Rollback();
                    return Result<int>.FromError("");
                }
            }

            // Reached only after a successful commit, once the connection has been disposed.
            GestaoRecursosNotificacoesService.NotificarNovaRequisicao(idRequisicao, model.IdUtilizador);

            return Result<int>.FromOk(idRequisicao);
        }

        #endregion

        #region CheckDisponibilidade

        /// <summary>
        /// Asks RecursosService which ids are unavailable in the time window. If none are, the
        /// result is success. Otherwise the error message is the names of those resources joined by
        /// newlines, for example "X\nY" for two clashing resources. An unavailable id with no
        /// Recurso row has no name and so does not appear in the message.
        /// </summary>
        public static Result CheckDisponibilidade(RecursoDisponibilidade model)
        {
            if (model == null || model.Ids.Any() == false)
                return Result.FromError("");

            var lIdInd = RecursosService.GetIdsIndisponiveisParaRequisitar(model.Inicio, model.Fim, model.Ids);

            if (lIdInd.Any() == false)
                return Result.FromOk();

            var dicNomeRecursos = HashNomeRecursos(lIdInd.Distinct().ToList());

            return Result.FromError(string.Join(Environment.NewLine, dicNomeRecursos.Values));
        }

        #endregion

        #region Cancelar

        /// <summary>
        /// Sets Cancelada and the audit columns only; nothing is deleted and the resource rows are
        /// left as they are. No transaction is used, so if the notification throws, the update
        /// stays but the caller gets an error. An id that matches no row still returns success and
        /// sends the notification.
        /// </summary>
        public static Result Cancelar(int id, string user, string ip)
        {
            if (id == 0)
                return Result.FromError("");

            var userfull = GetUser(user, ip);

            using (IDbConnection conn = DBFactory.OpenDbConnection())
            {
                try
                {
                    conn.UpdateOnly(new Requisicao()
                    {
                        Cancelada = true,
                        ModifiedBy = userfull,
                        ModifiedOn = DateTime.Now
                    }, x => new { x.Cancelada, x.ModifiedBy, x.ModifiedOn }, x => x.Id == id);

                    GestaoRecursosNotificacoesService.NotificarRequisicaoCancelada(id);

                    return Result.FromOk();

                }
                catch
                {
                    return Result.FromError("");
                }

            }
        }

        #endregion

        #region ValidarRequisicao

        /// <summary>
        /// Records one approve or reject decision for a single requisition-resource line. The
        /// permission check runs only when IdValidador &gt; 0, the resource exists and it has a
        /// category. It rejects the call only when the category has active approvers and the
        /// validator is not among them, so a category with no approvers can be validated by anyone.
        /// </summary>
        public static Result<int> ValidarRequisicao(AprovarRequisicao model, string user, string ip,
            bool suprimirNotificacao = false)
        {
            if (model == null)
                return Result<int>.FromError("");

            var userfull = GetUser(user, ip);

            if (model.IdValidador > 0)
            {
                using (IDbConnection conn = DBFactory.OpenDbConnection())
                {
                    var recurso = conn.GetById<Recurso>(model.IdRecurso);

                    if(recurso != null && recurso.IdPai.HasValue)
                    {
                        var lAutorizadores = conn.Select<GestaoRecursosAprovador>(x => x.IdCategoria == recurso.IdPai.Value
                            && x.Ativo == true);

                        if(lAutorizadores.Any() && lAutorizadores.Any(x => x.IdUtilizador == model.IdValidador) == false)
                        {
                            return Result<int>.FromError("Sem permissão para validar este recurso.");
                        }
                    }
                }
            }

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                using (IDbTransaction transaction = db.OpenTransaction())
                {
                    try
                    {
                        // The approval is saved first so that its Id can be written into the
                        // resource line inside the same transaction.
                        var aprova = new RequisicaoAprovacao();
                        aprova.Aprovada = model.Aprovar;
                        aprova.Data = DateTime.Now;
                        aprova.IdUtilizador = model.IdUtilizador;
                        aprova.Motivo = model.Observacao;

                        db.Save(aprova, userfull);

                        // Matches the requisition and resource pair. An earlier IdAprovacao on
                        // that line is overwritten, while the earlier approval row stays in its
                        // table.
                        db.UpdateOnly(new RequisicaoRecurso()
                        {
                            IdAprovacao = aprova.Id,
                            ModifiedBy = userfull,
                            ModifiedOn = DateTime.Now
                        }, x => new { x.IdAprovacao, x.ModifiedBy, x.ModifiedOn },
                           x => x.IdRequisicao == model.IdRequisicao
                           && x.IdRecurso == model.IdRecurso);

                        transaction.Commit();

                        // Sent only after the commit. The automatic expiry routine suppresses it
                        // and sends its own notice instead.
                        if (!suprimirNotificacao)
                        {
                            GestaoRecursosNotificacoesService.NotificarRequisicaoValidada(
                                model.IdRequisicao, model.IdRecurso, model.Aprovar, model.Observacao);
                        }

                        return Result<int>.FromOk(aprova.Id);
                    }
                    catch
                    {
                        return Result<int>.FromError("");
                    }
                }
            }
        }

        #endregion

        #region Validar

        /// <summary>
        /// Returns the distinct category ids the user approves actively, or an empty list when
        /// there are none.
        /// </summary>
        public static Result<List<int>> GetCategoriasAprovador(int idUtilizador)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return Result<List<int>>.FromOk(db.Select<GestaoRecursosAprovador>
                    (x => x.IdUtilizador == idUtilizador && x.Ativo == true).Select(x => x.IdCategoria).Distinct().ToList());
            }
        }

        /// <summary>
        /// Finds the school year's requisitions that are not cancelled and that require
        /// authorization with at least one such resource line still unapproved. Each one whose
        /// validation limit date has passed gets its pending lines rejected. Any exception makes
        /// the whole call return an error.
        /// </summary>
        public static Result TratamentoRequisicoesNaoValidadasTempoUtil(int anoLetivo)
        {
            try
            {
                using (IDbConnection db = DBFactory.OpenDbConnection())
                {                  
                    var sql = new JoinSqlBuilder<Requisicao, Requisicao>()
                        .Join<Requisicao, RequisicaoRecurso>(x => x.Id, z => z.IdRequisicao)
                        .Join<RequisicaoRecurso, Recurso>(x => x.IdRecurso, z => z.Id)
                        .SelectAll<Requisicao>()
                        .ToSql() + @" WHERE gr_Requisicao.AnoLetivo = @anoLetivo AND gr_Requisicao.RequerAutorizacao = 1 AND gr_Requisicao.Cancelada = 0 AND gr_Recurso.RequerAutorizacao = 1 AND gr_RequisicaoRecurso.IdAprovacao IS NULL";

                    // The join repeats a requisition once per matching resource line; grouping by
                    // Id keeps one instance each.
                    var requisicoes = db.SqlList<Requisicao>(sql, new { anoLetivo }).GroupBy(x => x.Id).Select(g => g.First()).ToList();

                    if(requisicoes.Any() == false)
                        return Result.FromOk();

                    var dicFeriados = FeriadosService.DaFeriadosAnoLetivoGuardadosAsDictionary(anoLetivo);

                    foreach (var req in requisicoes)
                    {
                        // The limit is one working day before the start, counted with the school
                        // year's stored holidays.
                        var dataLimiteValidacao = req.Inicio.AddWorkDays(-1, dicFeriados);
                        // Compares dates only and strictly: if the limit comes out as the 10th,
                        // the lines are rejected from the 11th onward.
                        if(DateTime.Now.Date > dataLimiteValidacao.Date)
                        {
                            // The outer query selected requisition columns only, so each
                            // requisition's pending lines that need authorization are queried
                            // again here.
                            var innerSql = new JoinSqlBuilder<RequisicaoRecurso, RequisicaoRecurso>()
                                .Join<RequisicaoRecurso, Recurso>(x => x.IdRecurso, z => z.Id)
                                .SelectAll<RequisicaoRecurso>()
                                .ToSql() + @" WHERE gr_RequisicaoRecurso.IdRequisicao = @idReq AND gr_Recurso.RequerAutorizacao = 1 AND gr_RequisicaoRecurso.IdAprovacao IS NULL";

                            var requisicoesRecursos = db.SqlList<RequisicaoRecurso>(innerSql, new { idReq = req.Id });

                            foreach(var reqRecurso in requisicoesRecursos)
                            {
                                // Each rejection is recorded under the requisitioner's id with a
                                // fixed reason, and is saved by the user string built from
                                // "Serviço Automático" with an empty ip.
                                var r = new Models.AprovarRequisicao()
                                {
                                    IdRequisicao = req.Id,
                                    IdRecurso = reqRecurso.IdRecurso,
                                    IdUtilizador = req.IdUtilizador,
                                    Aprovar = false,
                                    Observacao = "Não foi validada em tempo útil"
                                };

                                // The first failed rejection stops the whole run. Rejections
                                // already committed stay, the expiry notice for this requisition
                                // is not sent, and the remaining requisitions wait for the next
                                // run.
                                if (!ValidarRequisicao(r, "Serviço Automático", "", true).Success)
                                    return Result.FromError("");
                            }

                            // Sent once per expired requisition, after all its lines have been
                            // rejected.
                            GestaoRecursosNotificacoesService.NotificarRequisicaoExpirada(req.Id);
                        }
                    }

                    return Result.FromOk();
                }
            }
            catch (Exception)
            {

                return Result.FromError("");
            }
        }

        #endregion

        #region Common

        /// <summary>
        /// Maps resource id to name. Grouping guards against duplicate rows, and ids with no
        /// Recurso row are absent from the dictionary.
        /// </summary>
        internal static Dictionary<int, string> HashNomeRecursos(List<int> ids)
        {
            return GetByIds_Internal(ids)
              .GroupBy(x => x.Id)
              .ToDictionary(x => x.Key,
              z => z.First().Nome);
        }

        /// <summary>
        /// Loads every Recurso whose Id is in the list with a single IN query.
        /// </summary>
        internal static List<Recurso> GetByIds_Internal(List<int> ids)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.Select<Recurso>(x => Sql.In(x.Id, ids));
            }
        }

        /// <summary>
        /// Builds the audit user string passed to Save and written to ModifiedBy in every write in
        /// this class.
        /// </summary>
        internal static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }

        #endregion
    }

}
