/*
 * Sends in-app messages about booking requests through four entry points. Each entry point queues
 * its work as a task, returns without waiting, and discards any exception raised inside that task.
 * Each one loads a snapshot of the request with GetInfoRequisicao, builds a message, and passes
 * the recipient ids and subject to Enviar. Approver recipients come from
 * GetDestinatariosAprovadores, which maps each resource that needs authorisation to the active
 * approvers of its parent category, or to every Supervisor when that category has none. The
 * validation message takes its wording from GetEstadoGlobal, which combines the decisions on all
 * such resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Mensagens;
using ServiceStack.OrmLite;

namespace galnevex.Services.GestaoRecursos.Services
{
    /// <summary>
    /// Envia notificações in-app agregadas (Mensagens Internas) para o circuito do Gestor de Recursos:
    /// - Submissão: agrega por requisição os recursos que requerem autorização → 1 mensagem para os aprovadores elegíveis.
    /// - Validação: conforme o estado global da requisição (aprovada/parcial/recusada) → 1 mensagem ao requisitante.
    /// - Cancelamento: por cancelamento do requisitante → mensagem aos aprovadores elegíveis.
    /// - Expiração: por janela de validação expirada → mensagem ao requisitante e aos aprovadores elegíveis.
    /// Todas as operações são best-effort e não propagam erros para as ações principais.
    /// </summary>
    internal static class GestaoRecursosNotificacoesService
    {
        private const string AssuntoNovaRequisicao = "Gestor de Recursos — Nova requisição";
        private const string AssuntoValidada = "Gestor de Recursos — Requisição validada";
        private const string AssuntoCancelada = "Gestor de Recursos — Requisição cancelada";
        private const string AssuntoExpirada = "Gestor de Recursos — Requisição expirada";

        #region Públicos

        /// <summary>
        /// The requester's name comes from GetNomeUtilizador. The message goes only to approvers,
        /// and only when the request as a whole is flagged as needing authorisation.
        /// </summary>
        internal static void NotificarNovaRequisicao(int idRequisicao, int idUtilizadorRequisitante)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var req = GetInfoRequisicao(idRequisicao);
                    // A null snapshot means no request has this id. A request that needs no
                    // authorisation has no approver to tell, so nothing is sent.
                    if (req == null || !req.RequerAutorizacao) return;

                    var nomeReq = GetNomeUtilizador(idUtilizadorRequisitante);
                    // In these custom date patterns, "/" and ":" are the current culture's date
                    // and time separators.
                    var msg = $"{nomeReq} submeteu uma nova requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm}.";

                    Enviar(GetDestinatariosAprovadores(idRequisicao), AssuntoNovaRequisicao, msg);
                }
                catch { /* best-effort: não propagar nas ações principais */ }
            });
        }

        /// <summary>
        /// The wording reflects the combined state of every decision on the request, read back from
        /// the database. The motivo text is appended only on the refused branch.
        /// </summary>
        internal static void NotificarRequisicaoValidada(int idRequisicao, int idRecursoValidado, bool aprovada, string motivo)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var req = GetInfoRequisicao(idRequisicao);
                    if (req == null || !req.RequerAutorizacao) return;

                    // For example, with two resources that need authorisation, one approved and
                    // one without a decision, the result is ParcialmenteAprovada and the partial
                    // wording is used. With no approval and a decision still pending nothing is sent.
                    var estado = GetEstadoGlobal(idRequisicao);
                    if (estado == EstadoNotificacao.Pendente) return;
                    string msg;
                    switch (estado)
                    {
                        case EstadoNotificacao.Aprovada:
                            msg = $"A sua requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm} foi aprovada.";
                            break;
                        case EstadoNotificacao.ParcialmenteAprovada:
                            msg = $"A sua requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm} foi parcialmente aprovada.";
                            break;
                        default:
                            // A null or blank motivo adds nothing; otherwise " Motivo: " and the
                            // text follow the sentence.
                            msg = $"A sua requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm} foi recusada.{(string.IsNullOrWhiteSpace(motivo) ? "" : " Motivo: " + motivo)}";
                            break;
                    }

                    // só o requisitante recebe
                    Enviar(new List<int> { req.IdUtilizador }, AssuntoValidada, msg);
                }
                catch { }
            });
        }

        /// <summary>
        /// The request's RequerAutorizacao flag is not checked. If none of its resources needs
        /// authorisation, the recipient list is empty and Enviar sends nothing.
        /// </summary>
        internal static void NotificarRequisicaoCancelada(int idRequisicao)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var req = GetInfoRequisicao(idRequisicao);
                    if (req == null) return;

                    var msg = $"A requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm} foi cancelada pelo requisitante.";

                    // aprovadores elegíveis ficam cientes de que a decisão caducou
                    Enviar(GetDestinatariosAprovadores(idRequisicao), AssuntoCancelada, msg);
                }
                catch { }
            });
        }

        internal static void NotificarRequisicaoExpirada(int idRequisicao)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var req = GetInfoRequisicao(idRequisicao);
                    if (req == null) return;

                    // The requester is sent a message first, then the approvers. Both sends share
                    // one try, so an exception in the first skips the second.
                    var msgReq = $"A sua requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm} foi recusada automaticamente por não ter sido validada em tempo útil.";
                    Enviar(new List<int> { req.IdUtilizador }, AssuntoExpirada, msgReq);

                    var msgApr = $"A requisição de {req.RecursosTexto} para o período {req.Inicio:dd/MM/yyyy HH:mm} - {req.Fim:dd/MM/yyyy HH:mm} foi recusada automaticamente por expiração do prazo de validação.";
                    Enviar(GetDestinatariosAprovadores(idRequisicao), AssuntoExpirada, msgApr);
                }
                catch { }
            });
        }

        #endregion

        #region Internos

        /// <summary>
        /// A null or empty id list returns before any service is created. Otherwise a new
        /// MensagensService is built for each call.
        /// </summary>
        private static void Enviar(List<int> ids, string assunto, string mensagem)
        {
            if (ids == null || !ids.Any()) return;
            var service = new MensagensService();
            service.EnviaMensagemByInovar(
                ids,
                assunto,
                mensagem,
                new Dictionary<string, string>(),
                "",
                null);
        }

        /// <summary>
        /// Calcula os destinatários por requisição: para cada recurso da requisição que requer autorização,
        /// vê o pai (categoria) e os aprovadores ativos dessa categoria. Se uma categoria tiver aprovadores,
        /// usa esses; caso contrário, faz fallback para todos os Supervisores.
        /// </summary>
        private static List<int> GetDestinatariosAprovadores(int idRequisicao)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // These are the ids of every resource linked to the request; the next query keeps
                // only those flagged as needing authorisation.
                var idsRecursos = db.Select<RequisicaoRecurso>(x => x.IdRequisicao == idRequisicao).Select(x => x.IdRecurso).ToList();
                var recursos = db.Select<Recurso>(x => Sql.In(x.Id, idsRecursos) && x.RequerAutorizacao == true);
                var destinatarios = new List<int>();

                foreach (var r in recursos)
                {
                    // A resource with no parent category adds no recipient, not even the
                    // Supervisor fallback.
                    if (!r.IdPai.HasValue) continue;

                    var aprovadores = db.Select<GestaoRecursosAprovador>(x => x.IdCategoria == r.IdPai.Value && x.Ativo == true);
                    if (aprovadores.Any())
                    {
                        destinatarios.AddRange(aprovadores.Select(x => x.IdUtilizador));
                    }
                    else
                    {
                        // The fallback applies per category. Two categories without active
                        // approvers call the role lookup twice, and the duplicates are removed at
                        // the end.
                        var supervisores = InovarMembership.GetPkUtilizadoresByRole("Supervisor");
                        destinatarios.AddRange(supervisores);
                    }
                }

                // Duplicates are removed keeping first-seen order. For example, two resources in
                // one category with approvers 7 and 9 give 7, 9, 7, 9, which becomes 7, 9.
                return destinatarios.Distinct().ToList();
            }
        }

        /// <summary>
        /// This overload uses the same logic on a connection the caller supplies, and does not
        /// dispose it.
        /// </summary>
        private static List<int> GetDestinatariosAprovadores(int idRequisicao, System.Data.IDbConnection db)
        {
            var idsRecursos = db.Select<RequisicaoRecurso>(x => x.IdRequisicao == idRequisicao).Select(x => x.IdRecurso).ToList();
            var recursos = db.Select<Recurso>(x => Sql.In(x.Id, idsRecursos) && x.RequerAutorizacao == true);
            var destinatarios = new List<int>();

            foreach (var r in recursos)
            {
                if (!r.IdPai.HasValue) continue;

                var aprovadores = db.Select<GestaoRecursosAprovador>(x => x.IdCategoria == r.IdPai.Value && x.Ativo == true);
                if (aprovadores.Any())
                {
                    destinatarios.AddRange(aprovadores.Select(x => x.IdUtilizador));
                }
                else
                {
                    var supervisores = InovarMembership.GetPkUtilizadoresByRole("Supervisor");
                    destinatarios.AddRange(supervisores);
                }
            }

            return destinatarios.Distinct().ToList();
        }

        private static RequisicaoInfo GetInfoRequisicao(int idRequisicao)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // No row for the id yields null, which every entry point treats as "send nothing".
                var req = db.GetById<Requisicao>(idRequisicao);
                if (req == null) return null;

                var idsRecursos = db.Select<RequisicaoRecurso>(x => x.IdRequisicao == idRequisicao).Select(x => x.IdRecurso).ToList();
                // All linked resources are named here, not only those needing authorisation, so
                // the text lists the whole booking.
                var recursos = db.Select<Recurso>(x => Sql.In(x.Id, idsRecursos));
                // For example, resources named A and B give "A, B". A request with no linked
                // resources gives an empty string.
                var texto = string.Join(", ", recursos.Select(x => x.Nome));

                return new RequisicaoInfo
                {
                    IdUtilizador = req.IdUtilizador,
                    Inicio = req.Inicio,
                    Fim = req.Fim,
                    RequerAutorizacao = req.RequerAutorizacao,
                    RecursosTexto = texto
                };
            }
        }

        /// <summary>
        /// Returns Pendente when no resource needing authorisation has a decision yet, or when every
        /// decision is a refusal and a resource is still undecided. Returns
        /// Aprovada when there is no such resource at all.
        /// </summary>
        private static EstadoNotificacao GetEstadoGlobal(int idRequisicao)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // The inner query runs first and returns the request's resource ids. The outer
                // query keeps the ids of those that need authorisation.
                var idsRecursosAuth = db.Select<Recurso>(x => Sql.In(x.Id,
                                                db.Select<RequisicaoRecurso>(r => r.IdRequisicao == idRequisicao)
                                                  .Select(r => r.IdRecurso)
                                                  .ToList()) && x.RequerAutorizacao == true)
                                        .Select(x => x.Id)
                                        .ToList();
                if (!idsRecursosAuth.Any()) return EstadoNotificacao.Aprovada;

                // The link rows are read again, limited to the authorisation resources, because
                // only these carry the IdAprovacao decisions.
                var recursosRec = db.Select<RequisicaoRecurso>(x => x.IdRequisicao == idRequisicao &&
                                                                Sql.In(x.IdRecurso, idsRecursosAuth));

                var validados = recursosRec.Where(x => x.IdAprovacao.HasValue).ToList();
                if (validados.Count == 0) return EstadoNotificacao.Pendente;

                var idsAprov = validados.Select(x => x.IdAprovacao.Value).ToList();
                // Each link row with a decision points to one RequisicaoAprovacao row, and its
                // Aprovada flag says approved or refused.
                var aprovacoes = db.Select<RequisicaoAprovacao>(x => Sql.In(x.Id, idsAprov));

                var algumApr = aprovacoes.Any(x => x.Aprovada);
                var algumRec = aprovacoes.Any(x => !x.Aprovada);
                var algumPend = recursosRec.Any(x => !x.IdAprovacao.HasValue);

                // Worked cases: approved plus refused gives ParcialmenteAprovada, and approved
                // plus undecided gives ParcialmenteAprovada too.
                if (algumApr && (algumRec || algumPend)) return EstadoNotificacao.ParcialmenteAprovada;
                // This branch needs every authorisation resource decided and every decision an
                // approval.
                if (algumApr && !algumRec && !algumPend) return EstadoNotificacao.Aprovada;
                // Refusals only: still Pendente while a resource is undecided, else Recusada.
                if (algumPend) return EstadoNotificacao.Pendente;
                return EstadoNotificacao.Recusada;
            }
        }

        private static string GetNomeUtilizador(int idUtilizador)
        {
            string nome;
            // The lookup builds a map from a one-element list. An id missing from that map gives
            // the placeholder "Utilizador", so the message still names someone.
            if (!UtilizadorService.HashNomesUtilizadores(new List<int> { idUtilizador }).TryGetValue(idUtilizador, out nome))
                return "Utilizador";
            return nome;
        }

        #endregion

        #region Tipos auxiliares

        /// <summary>
        /// Holds the request fields the messages need, so the database connection can be closed
        /// before any text is built or sent.
        /// </summary>
        private class RequisicaoInfo
        {
            public int IdUtilizador { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
            public bool RequerAutorizacao { get; set; }
            public string RecursosTexto { get; set; }
        }

        /// <summary>
        /// States the request can be in once its authorisation decisions are combined;
        /// GetEstadoGlobal picks one of them.
        /// </summary>
        private enum EstadoNotificacao { Aprovada, ParcialmenteAprovada, Recusada, Pendente }

        #endregion
    }
}
