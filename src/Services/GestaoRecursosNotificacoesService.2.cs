// ============================================================
// GestaoRecursosNotificacoesService.cs
//
// Centraliza o envio automatico de mensagens internas (Inovar) em
// alteracoes relevantes de estado das requisicoes do Gestor de Recursos.
//
// Regras:
//   - Novo pedido  -> mensagem para TODOS os aprovadores do recurso
//   - Validacao    -> mensagem ao REQUISITANTE com o resultado (aprovada /
//                    recusada / parcialmente aprovada)
//   - Cancelamento -> mensagem a TODOS os aprovadores
//   - Expiracao    -> mensagem a TODOS os aprovadores e ao REQUISITANTE
//
// O envio e feito em background (fire-and-forget) para nao bloquear a
// resposta ao cliente nem depender do sucesso da mensagem para
// concluir a operacao de negocio.
//
// Usa IMensagensService.EnviaMensagemByInovar para o envio.
//
// Qualquer excepcao e silenciosamente ignorada a este nivel -- o objetivo
// desta classe e exclusivamente notificar; falha de notificacao NUNCA deve
// desfazer ou impedir a operacao principal (aprovar/rejeitar/cancelar/expirar).
// ============================================================

using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Helpers.Extensions.Database;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Helpers;
using InovarServices.GLOBAL_.Mensagens;

namespace galnevex.Services.GestaoRecursos.Services
{
    /// <summary>
    /// Every public entry point queues its work on the thread pool and returns at once. All of its
    /// work, including database reads, runs inside a try/catch that discards every exception, so no
    /// returned task ever faults and callers never observe a failure.
    /// </summary>
    internal static class GestaoRecursosNotificacoesService
    {
        // --- Assuntos padronizados ---
        private const string AssuntoNovaRequisicao  = "Gestor de Recursos — Nova requisição";
        private const string AssuntoValidada        = "Gestor de Recursos — Requisição validada";
        private const string AssuntoCancelada       = "Gestor de Recursos — Requisição cancelada";
        private const string AssuntoExpirada        = "Gestor de Recursos — Requisição expirada";

        #region API pública (chamada pelos services existentes)

        /// <summary>
        /// Nova requisicao submetida -> notifica todos os aprovadores dos
        /// recursos envolvidos. So notifica se a requisicao requer aprovacao.
        /// </summary>
        internal static void NotificarNovaRequisicao(int idRequisicao, int idUtilizadorRequisitante)
        {
            // Returns before the message is built, so the caller's response is never delayed by
            // the lookups below.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var info = GetInfoRequisicao(idRequisicao);
                    // Requests that need no authorization have no approvers to inform, so nothing
                    // is sent.
                    if (info == null || !info.RequerAutorizacao)
                        return; // nao requer aprovacao -> nao ha nada a notificar

                    var nomeRequisitante = GetNomeUtilizador(idUtilizadorRequisitante);
                    var mensagem = $"{nomeRequisitante} submeteu uma nova requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm}.";

                    var destinatarios = GetDestinatariosAprovadores(idRequisicao);
                    Enviar(destinatarios, AssuntoNovaRequisicao, mensagem);
                }
                catch
                {
                    // Notificacao nunca deve afetar o fluxo principal
                }
            });
        }

        /// <summary>
        /// Validacao por um aprovador num recurso -> notifica o REQUISITANTE
        /// com o resultado agregado da requisicao:
        ///   - "aprovada"            -> todos os recursos aprovados
        ///   - "parcialmente aprovada" -> pelo menos 1 aprovado e 1 recusado
        ///   - "recusada"            -> todos os recursos recusados
        /// Se ainda restar algum recurso por decidir, nao notifica (a
        /// requisicao ainda esta em avaliacao).
        /// </summary>
        internal static void NotificarRequisicaoValidada(int idRequisicao, int idRecursoValidado, bool aprovada, string motivo)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var info = GetInfoRequisicao(idRequisicao);
                    if (info == null || !info.RequerAutorizacao)
                        return;

                    // This runs after each single decision, so the requester gets a message only
                    // once the last pending resource is decided. Until then the state stays
                    // Pendente.
                    var estado = GetEstadoGlobal(idRequisicao);
                    if (estado == EstadoNotificacao.Pendente)
                        return;

                    string mensagem;
                    switch (estado)
                    {
                        case EstadoNotificacao.Aprovada:
                            mensagem = $"A sua requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm} foi aprovada.";
                            break;
                        case EstadoNotificacao.ParcialmenteAprovada:
                            mensagem = $"A sua requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm} foi parcialmente aprovada.";
                            break;
                        // Recusada is the only state that reaches default here, since Pendente has
                        // already returned. The reason is appended only in this case, and only
                        // when it is not blank.
                        default: // Recusada (todos os recursos recusados)
                            mensagem = $"A sua requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm} foi recusada.{(string.IsNullOrWhiteSpace(motivo) ? "" : " Motivo: " + motivo)}";
                            break;
                    }

                    // The requester is the only recipient, taken from the request row rather than
                    // from the validating approver.
                    Enviar(new List<int> { info.IdUtilizador }, AssuntoValidada, mensagem);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Requisicao cancelada pelo requisitante -> notifica todos os aprovadores.
        /// </summary>
        internal static void NotificarRequisicaoCancelada(int idRequisicao)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Unlike new and validated requests, cancellation does not check
                    // RequerAutorizacao. Approvers are looked up regardless.
                    var info = GetInfoRequisicao(idRequisicao);
                    if (info == null)
                        return;

                    var mensagem = $"A requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm} foi cancelada pelo requisitante.";

                    var destinatarios = GetDestinatariosAprovadores(idRequisicao);
                    Enviar(destinatarios, AssuntoCancelada, mensagem);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Requisicao expirada (recusada automaticamente) -> notifica o
        /// requisitante e todos os aprovadores.
        /// </summary>
        internal static void NotificarRequisicaoExpirada(int idRequisicao)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var info = GetInfoRequisicao(idRequisicao);
                    if (info == null)
                        return;

                    // The requester is messaged before the approvers. If the first send throws,
                    // the catch ends the task and the approvers receive nothing.
                    var mensagemRequisitante = $"A sua requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm} foi recusada automaticamente por não ter sido validada em tempo útil.";
                    Enviar(new List<int> { info.IdUtilizador }, AssuntoExpirada, mensagemRequisitante);

                    var mensagemAprovadores = $"A requisição de {info.RecursosTexto} para o período {info.Inicio:dd/MM/yyyy HH:mm} - {info.Fim:dd/MM/yyyy HH:mm} foi recusada automaticamente por expiração do prazo de validação.";
                    Enviar(GetDestinatariosAprovadores(idRequisicao), AssuntoExpirada, mensagemAprovadores);
                }
                catch
                {
                }
            });
        }

        #endregion

        #region Envio de mensagem (Inovar interno)

        /// <summary>
        /// Envia uma mensagem interna do Inovar para uma lista de utilizadores.
        /// </summary>
        private static void Enviar(List<int> ids, string assunto, string mensagem)
        {
            // A null or empty recipient list sends nothing, which covers requests with no
            // qualifying approvers.
            if (ids == null || !ids.Any())
                return;

            // A new service instance is created for each send. The empty dictionary, the empty
            // string and the null are passed as they are for every message.
            var mensagensService = new MensagensService();
            mensagensService.EnviaMensagemByInovar(
                ids,
                assunto,
                mensagem,
                new Dictionary<string, string>(),
                "",
                null
            );
        }

        #endregion

        #region Helpers de leitura

        private static string GetNomeUtilizador(int idUtilizador)
        {
            var nomes = UtilizadorService.HashNomesUtilizadores(new List<int> { idUtilizador });
            // Falls back to the literal "Utilizador" when the name lookup has no entry for this
            // id, so the message is still sent.
            return nomes.TryGetValue(idUtilizador, out var nome) ? nome : "Utilizador";
        }

        /// <summary>
        /// Obtem o minimo necessario para construir a mensagem de notificacao
        /// de UMA requisicao. Devolve null se a requisicao nao existir.
        /// </summary>
        private static RequisicaoInfo GetInfoRequisicao(int idRequisicao)
        {
            using (var db = new OrmConn().CreateAndOpenConn())
            {
                // The lookup is keyed by the company id from the application context as well as by
                // the request id. A missing row returns null, and every caller treats that as
                // "nothing to send".
                var requisicao = db.SingleById<InovarDal.IdentOrmModel.Requisicao>(Base.ApplicationContext.EmpresaID, idRequisicao);
                if (requisicao == null)
                    return null;

                // Resource ids are de-duplicated before counting, so the same resource linked
                // twice still counts once toward the limit of three.
                var idsRecursos = db.Select(db.From<RequisicaoRecurso>().Where(x => x.IdRequisicao == idRequisicao)).Select(x => x.IdRecurso).Distinct().ToList();
                var recursosTexto = "os recursos indicados";
                // With more than three resources, the generic text is kept. Names are read only
                // for active resources, so inactive ones drop out. If none remain, the generic
                // text also stays. For example, two names A and B give "A e B", and three give "A,
                // B e C".
                if (idsRecursos.Count <= 3)
                {
                    var nomesRecursos = db.Select(db.From<Recurso>().Where(x => idsRecursos.Contains(x.Id) && x.Ativo)).Select(x => x.Nome).ToList();
                    if (nomesRecursos.Count == 1)
                        recursosTexto = nomesRecursos[0];
                    else if (nomesRecursos.Count == 2)
                        recursosTexto = nomesRecursos[0] + " e " + nomesRecursos[1];
                    else if (nomesRecursos.Count == 3)
                        recursosTexto = nomesRecursos[0] + ", " + nomesRecursos[1] + " e " + nomesRecursos[2];
                }

                return new RequisicaoInfo
                {
                    IdUtilizador = requisicao.IdUtilizador,
                    Inicio = requisicao.Inicio,
                    Fim = requisicao.Fim,
                    RequerAutorizacao = requisicao.RequerAutorizacao,
                    RecursosTexto = recursosTexto
                };
            }
        }

        /// <summary>
        /// Lista de utilizadores qualificados (active && isAprovador) para
        /// aprovar os recursos desta requisicao.
        /// </summary>
        private static List<int> GetDestinatariosAprovadores(int idRequisicao)
        {
            using (var db = new OrmConn().CreateAndOpenConn())
            {
                var idsRecursos = db.Select(
                    db.From<RequisicaoRecurso>().Where(x => x.IdRequisicao == idRequisicao)
                ).Select(x => x.IdRecurso).ToList();

                // Designated approvers are de-duplicated, so a user assigned to several resources
                // of the request is messaged once.
                var idsAprovadoresDesignados = db.Select(
                    db.From<GestaoRecursosAprovador>().Where(x => idsRecursos.Contains(x.IdRecurso))
                ).Select(x => x.IdUtilizador).Distinct().ToList();

                // Returning early avoids a Contains query over an empty list. An empty result
                // makes Enviar a no-op.
                if (!idsAprovadoresDesignados.Any())
                    return new List<int>();

                // Designation alone is not enough: the user must also be active and flagged as an
                // approver to receive the message.
                return db.Select(
                    db.From<Utilizador>().Where(u => idsAprovadoresDesignados.Contains(u.Id) && u.Active && u.IsAprovador)
                ).Select(u => u.Id).ToList();
            }
        }

        #endregion

        #region Estado agregado

        /// <summary>
        /// Pendente means at least one resource has no decision yet. It suppresses the requester's
        /// message.
        /// </summary>
        private enum EstadoNotificacao { Aprovada, ParcialmenteAprovada, Recusada, Pendente }

        /// <summary>
        /// Holds only what the message texts need, read within one connection. IdUtilizador is the
        /// requester who receives validation and expiry messages.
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
        /// Works out the combined result across every resource of the request. The order of the
        /// checks matters: any undecided resource yields Pendente before approvals are looked at.
        /// With no resource rows at all, nothing is pending, approved or refused, so the result
        /// falls through to Aprovada.
        /// </summary>
        private static EstadoNotificacao GetEstadoGlobal(int idRequisicao)
        {
            using (var db = new OrmConn().CreateAndOpenConn())
            {
                var recursos = db.Select(
                    db.From<RequisicaoRecurso>().Where(x => x.IdRequisicao == idRequisicao)
                );

                // Only resources that already point to an approval row are looked up. The Contains
                // becomes a single query over those ids, and it is skipped when the list is empty.
                var idsAprovacao = recursos.Where(x => x.IdAprovacao.HasValue).Select(x => x.IdAprovacao.Value).ToList();
                List<RequisicaoAprovacao> aprovacoes = idsAprovacao.Any()
                    ? db.Select(db.From<RequisicaoAprovacao>().Where(x => idsAprovacao.Contains(x.Id)))
                    : new List<RequisicaoAprovacao>();

                // For example, three resources with approvals true, false and none give Pendente.
                // With true and false and nothing pending, the result is ParcialmenteAprovada.
                var temPendentes = recursos.Any(x => !x.IdAprovacao.HasValue);
                var temAprovados = aprovacoes.Any(x => x.Aprovada);
                var temRecusados = aprovacoes.Any(x => !x.Aprovada);

                if (temPendentes) return EstadoNotificacao.Pendente;
                if (temAprovados && temRecusados) return EstadoNotificacao.ParcialmenteAprovada;
                if (temRecusados) return EstadoNotificacao.Recusada;
                return EstadoNotificacao.Aprovada;
            }
        }

        #endregion
    }
}
