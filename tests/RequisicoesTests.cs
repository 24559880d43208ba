/*
 * Tests RequisicoesService end to end: creating requisitions, availability checks, listings,
 * cancellation, per-resource approval, and the sweep that refuses requisitions left unvalidated.
 * Notifications are written to the Mensagem table in the background. Assertions therefore read
 * them through TestBase.Mensagens, which polls until the expected count arrives. AguardarTarefas
 * is used when a test must show that a message was not sent. Requisitions are read back through
 * Consultar, which lists Ana's requisitions for the active year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using Xunit;

namespace GestaoRecursos.Tests
{
    public class RequisicoesTests : TestBase
    {
        /// <summary>
        /// Joana fills both user fields; a test that needs another validator overwrites IdValidador
        /// afterwards.
        /// </summary>
        private static AprovarRequisicao Decisao(int idRequisicao, int idRecurso, bool aprovar, string observacao = null)
        {
            return new AprovarRequisicao { IdRequisicao = idRequisicao, IdRecurso = idRecurso, IdUtilizador = Joana, IdValidador = Joana, Aprovar = aprovar, Observacao = observacao };
        }

        [Fact]
        public void Criar_GuardaARequisicaoComAsLinhasEAvisaOsAprovadoresDaCategoria()
        {
            // Joana is the category's only approver, and the resource requires authorization by
            // default.
            int sala = Recurso(Categoria("Salas", Joana), "Auditório");

            var criada = RequisicoesService.Criar(new CriarRequisicao
            {
                IdUtilizador = Ana,
                AnoLetivo = Ano,
                Inicio = Inicio,
                Fim = Inicio.AddHours(2),
                Obs = "Reunião",
                Recursos = new List<RecursoQuantidade> { new RecursoQuantidade { IdRecurso = sala, Quantidade = 2 } }
            }, "ana", "::1");

            var requisicao = Consultar(criada.Value);
            // Autorizacao is true because the auditorium was created with authorization required.
            Assert.Equal(("Ana", Inicio, "Reunião", true, false), (requisicao.Requisitante, requisicao.Inicio, requisicao.Obs, requisicao.Autorizacao, requisicao.Cancelada));
            // IdAprovacao is null while the line is still undecided.
            Assert.Equal(("Auditório", 2, null), (requisicao.Recursos.Single().Nome, requisicao.Recursos.Single().Quantidade, requisicao.Recursos.Single().IdAprovacao));
            // Waits until exactly one creation notice is expected. It goes to the category's
            // approver and opens with the requester's name and the resource.
            var mensagem = Mensagens("Nova requisição", 1).Single();
            Assert.Equal(Joana, mensagem.Destinatario);
            Assert.StartsWith("Ana submeteu uma nova requisição de Auditório", mensagem.Texto);
        }

        [Fact]
        public void Criar_CategoriaSemAprovadoresAvisaOsSupervisores()
        {
            // With no approvers on the category, the notice goes to Rui, the only user with the
            // Supervisor role.
            Reservar(Inicio, Recurso(Categoria("Salas"), "Auditório"));

            Assert.Equal(new[] { Rui }, Mensagens("Nova requisição", 1).Select(x => x.Destinatario));
        }

        [Fact]
        public void Criar_AutorizacaoVemDosRecursos()
        {
            int categoria = Categoria("Salas", Joana);
            int livre = Recurso(categoria, "Sala 1", false), autorizada = Recurso(categoria, "Auditório");

            // A requisition of only a resource that needs no authorization is not marked for
            // authorization.
            Assert.False(Consultar(Reservar(Inicio, livre).Value).Autorizacao);
            // Adding one resource that needs authorization marks the whole requisition. It is
            // booked on the next day so that livre does not clash with the first booking.
            Assert.True(Consultar(Reservar(Inicio.AddDays(1), livre, autorizada).Value).Autorizacao);
        }

        [Fact]
        public void Criar_SemRecursosOuNotaEmBrancoComANotaObrigatoria_Recusada()
        {
            int sala = Recurso(null, "Sala 1", false);
            // A requisition with no resources is refused.
            Assert.False(RequisicoesService.Criar(new CriarRequisicao { IdUtilizador = Ana, AnoLetivo = Ano, Inicio = Inicio, Fim = Inicio.AddHours(1) }, "ana", "::1").Success);

            // With the note made compulsory, an Obs of only a space counts as missing.
            ConfiguracoesService.SaveOpcoes(new Configuracao { ObsObrigatoria = true }, "admin", "::1");
            var criada = RequisicoesService.Criar(new CriarRequisicao
            {
                IdUtilizador = Ana,
                AnoLetivo = Ano,
                Inicio = Inicio,
                Fim = Inicio.AddHours(1),
                Obs = " ",
                Recursos = new List<RecursoQuantidade> { new RecursoQuantidade { IdRecurso = sala } }
            }, "ana", "::1");

            Assert.Equal("A observação é obrigatória.", criada.Message);
            // The slot is still free after the refused attempt, and only this booking reaches the
            // table.
            Assert.True(Reservar(Inicio, sala).Success);
            Assert.Equal(1, Contar("SELECT COUNT(*) FROM gr_Requisicao"));
        }

        [Fact]
        public void Criar_RecursoOcupadoNaJanela_RecusadaComONome()
        {
            int sala = Recurso(null, "Sala 1", false), outra = Recurso(null, "Sala 2", false);
            Reservar(Inicio, sala);

            // Starts an hour into sala's booking. outra is free but listed first, yet the message
            // names only the busy resource.
            var segunda = Reservar(Inicio.AddHours(1), outra, sala);

            Assert.Equal("Sala 1", segunda.Message);
            // The one row left is the first booking's, so the refused requisition saved no line,
            // not even for the free outra.
            Assert.Equal(1, Contar("SELECT COUNT(*) FROM gr_RequisicaoRecurso"));
        }

        [Fact]
        public void CheckDisponibilidade_DevolveOsNomesDosOcupados()
        {
            int sala = Recurso(null, "Sala 1", false), outra = Recurso(null, "Sala 2", false), livre = Recurso(null, "Sala 3", false);
            Reservar(Inicio, sala, outra);

            var ocupados = RequisicoesService.CheckDisponibilidade(new RecursoDisponibilidade { Ids = new List<int> { sala, outra, livre }, Inicio = Inicio, Fim = Inicio.AddHours(1) });
            // Busy names are joined by NewLine; they are sorted because their order is not
            // asserted.
            Assert.Equal(new[] { "Sala 1", "Sala 2" }, ocupados.Message.Split(Environment.NewLine).OrderBy(x => x));
            // When every resource is free, the check succeeds.
            Assert.True(RequisicoesService.CheckDisponibilidade(new RecursoDisponibilidade { Ids = new List<int> { livre }, Inicio = Inicio, Fim = Inicio.AddHours(1) }).Success);
        }

        [Fact]
        public void GetByRecursos_EGetByRecurso_FiltramPorRecursoESoAtivas()
        {
            int sala = Recurso(null, "Sala 1", false), outra = Recurso(null, "Sala 2", false);
            int primeira = Reservar(Inicio, sala).Value, segunda = Reservar(Inicio, outra).Value;
            // Cancelled, so it must not appear in the listings below.
            int cancelada = Reservar(Inicio.AddDays(1), sala).Value;
            RequisicoesService.Cancelar(cancelada, "ana", "::1");

            Assert.Equal(new[] { primeira }, RequisicoesService.GetByRecurso(Ano, sala).Value.Select(x => x.Id));
            Assert.Equal(new[] { primeira, segunda }, RequisicoesService.GetByRecursos(new RequisicaoDisponibilidade { AnoLetivo = Ano, Ids = new List<int> { sala, outra } }).Value.Select(x => x.Id).OrderBy(x => x));
            // Filters by school year: the next year has nothing.
            Assert.Empty(RequisicoesService.GetByRecurso(Ano + 1, sala).Value);
        }

        [Fact]
        public void Cancelar_MarcaCanceladaLibertaORecursoEAvisaOsAprovadores()
        {
            int sala = Recurso(Categoria("Salas", Joana), "Auditório");
            int id = Reservar(Inicio, sala).Value;
            Mensagens("Nova requisição", 1);

            Assert.True(RequisicoesService.Cancelar(id, "ana", "::1").Success);

            Assert.True(Consultar(id).Cancelada);
            // Cancelling frees the slot, so the same booking succeeds again.
            Assert.True(Reservar(Inicio, sala).Success);
            var mensagem = Mensagens("Requisição cancelada", 1).Single();
            Assert.Equal(Joana, mensagem.Destinatario);
            Assert.EndsWith("foi cancelada pelo requisitante.", mensagem.Texto);
        }

        [Fact]
        public void ValidarRequisicao_AprovadorAprova_ORequisitanteRecebeAprovada()
        {
            int sala = Recurso(Categoria("Salas", Joana), "Auditório");
            int id = Reservar(Inicio, sala).Value;

            // Joana is an active approver of the resource's category.
            Assert.True(RequisicoesService.ValidarRequisicao(Decisao(id, sala, true), "joana", "::1").Success);

            var linha = Consultar(id).Recursos.Single();
            Assert.True(linha.Aprovada);
            // Deciding sets IdAprovacao.
            Assert.NotNull(linha.IdAprovacao);
            var mensagem = Mensagens("Requisição validada", 1).Single();
            // The decision notice goes to the requester, Ana.
            Assert.Equal(Ana, mensagem.Destinatario);
            Assert.EndsWith("foi aprovada.", mensagem.Texto);
        }

        [Fact]
        public void ValidarRequisicao_QuemNaoEAprovadorAtivoDaCategoriaERecusado()
        {
            int categoria = Categoria("Salas", Joana, Rui);
            var editar = RecursosService.GetToEdit(categoria, 0).Value;
            // Rui stays on the category but is made inactive.
            editar.Aprovadores.Single(x => x.IdUtilizador == Rui).Ativo = false;
            RecursosService.Save(editar, "admin", "::1");
            int sala = Recurso(categoria, "Auditório");
            int id = Reservar(Inicio, sala).Value;

            var decisao = Decisao(id, sala, true);
            decisao.IdValidador = Rui;
            // An inactive approver is refused.
            Assert.Equal("Sem permissão para validar este recurso.", RequisicoesService.ValidarRequisicao(decisao, "rui", "::1").Message);
            // The line is left undecided.
            Assert.Null(Consultar(id).Recursos.Single().IdAprovacao);
        }

        [Fact]
        public void ValidarRequisicao_EstadoCombinado_ParcialmenteAprovadaDepoisRecusadaComMotivo()
        {
            int categoria = Categoria("Salas", Joana);
            int sala = Recurso(categoria, "Auditório"), ginasio = Recurso(categoria, "Ginásio");
            // The two requisitions use the same resources, so they are booked on different days to
            // avoid clashing.
            int parcial = Reservar(Inicio, sala, ginasio).Value;
            int recusada = Reservar(Inicio.AddDays(1), sala, ginasio).Value;

            RequisicoesService.ValidarRequisicao(Decisao(parcial, sala, true), "joana", "::1");
            // Approving one of two resources sends a notice right away, marked as partly approved.
            Assert.EndsWith("foi parcialmente aprovada.", Mensagens("Requisição validada", 1).Single().Texto);

            // A refusal while the other resource is undecided tells the requester nothing yet.
            RequisicoesService.ValidarRequisicao(Decisao(recusada, sala, false, "Obras"), "joana", "::1");
            // Lets any notice from the first refusal be written, so its absence is real and not
            // just late.
            AguardarTarefas();
            Assert.Single(Mensagens("Requisição validada", 1));
            RequisicoesService.ValidarRequisicao(Decisao(recusada, ginasio, false, "Obras"), "joana", "::1");
            // Once both lines are refused, the second notice reports the refusal and its reason.
            // Index 1 is the newer one, because both go to Ana and are ordered by Id.
            Assert.EndsWith("foi recusada. Motivo: Obras", Mensagens("Requisição validada", 2)[1].Texto);
        }

        [Fact]
        public void GetCategoriasAprovador_SoAsCategoriasOndeEstaAtivo()
        {
            int salas = Categoria("Salas", Joana), laboratorios = Categoria("Laboratórios", Joana);
            Categoria("Ginásios", Rui);
            var editar = RecursosService.GetToEdit(laboratorios, 0).Value;
            // Joana is the only approver, so index 0 is her.
            editar.Aprovadores[0].Ativo = false;
            RecursosService.Save(editar, "admin", "::1");

            // Ginásios belongs to Rui, and Laboratórios is left out because Joana is inactive
            // there.
            Assert.Equal(new[] { salas }, RequisicoesService.GetCategoriasAprovador(Joana).Value);
        }

        [Fact]
        public void Tratamento_RecusaAsQuePassaramOPrazoEEnviaAsDuasMensagens_DeixaAsOutras()
        {
            int sala = Recurso(Categoria("Salas", Joana), "Auditório");
            // This one starts tonight, so the sweep treats it as past its validation deadline,
            // while Inicio, two weeks ahead, is not.
            int expirada = Reservar(DateTime.Today.AddHours(20), sala).Value;
            int noPrazo = Reservar(Inicio, sala).Value;
            Mensagens("Nova requisição", 2);

            Assert.True(RequisicoesService.TratamentoRequisicoesNaoValidadasTempoUtil(Ano).Success);

            var linha = Consultar(expirada).Recursos.Single();
            // The expired line is refused with the fixed reason.
            Assert.Equal((false, "Não foi validada em tempo útil"), (linha.Aprovada, linha.Motivo));
            // The later requisition stays undecided.
            Assert.Null(Consultar(noPrazo).Recursos.Single().IdAprovacao);
            var mensagens = Mensagens("Requisição expirada", 2);
            // Both the requester and the approver are told, ordered by recipient id: Ana (1), then
            // Joana (3).
            Assert.Equal(new[] { Ana, Joana }, mensagens.Select(x => x.Destinatario));
            Assert.Contains("recusada automaticamente por não ter sido validada em tempo útil", mensagens[0].Texto);
            // With a count of 0, Mensagens returns on its first query without waiting.
            Assert.Empty(Mensagens("Requisição validada", 0));
        }

        [Fact]
        public void Tratamento_OPrazoSaltaOsFeriados()
        {
            int sala = Recurso(null, "Auditório");
            // Today and the next two days become holidays for the active year.
            for (int dia = 0; dia < 3; dia++)
            {
                Executar("INSERT INTO Feriado (AnoLetivo, Data, Descricao) VALUES (@Ano, @data, 'Feriado')", new { Ano, data = DateTime.Today.AddDays(dia) });
            }
            // A booking at 10:00 three days ahead, right after the holidays, is still caught by
            // the sweep. So the holidays are not counted as time available for validation.
            int id = Reservar(DateTime.Today.AddDays(3).AddHours(10), sala).Value;

            RequisicoesService.TratamentoRequisicoesNaoValidadasTempoUtil(Ano);

            Assert.Equal("Não foi validada em tempo útil", Consultar(id).Recursos.Single().Motivo);
        }
    }
}
