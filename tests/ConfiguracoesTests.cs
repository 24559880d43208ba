/*
 * Tests of ConfiguracoesService against the database that TestBase provides: the observation flag
 * and the list of purposes saved by SaveOpcoes and read back through GetConfig, and the save, read
 * and delete cycle of the regulation file. Each test writes through the service, then checks what
 * GetConfig, GetRegulamento or a raw count through Contar gives back.
 */
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using Xunit;

namespace GestaoRecursos.Tests
{
    public class ConfiguracoesTests : TestBase
    {
        /// <summary>
        /// Asserting Success on every save makes a failed write fail the test here rather than show
        /// up later as a wrong read.
        /// </summary>
        private static void Guardar(bool obsObrigatoria, params FinalidadeRequisicao[] finalidades)
        {
            Assert.True(ConfiguracoesService.SaveOpcoes(new Configuracao { ObsObrigatoria = obsObrigatoria, Finalidades = finalidades.ToList() }, "admin", "::1").Success);
        }

        [Fact]
        public void SaveOpcoes_GuardaANotaEAsFinalidadesQueGetConfigDevolve()
        {
            // The second purpose leaves Ativa unset, so it is saved as false, which the last
            // assertion checks.
            Guardar(true, new FinalidadeRequisicao { Descricao = "Aula", Ativa = true }, new FinalidadeRequisicao { Descricao = "Reunião" });

            var config = ConfiguracoesService.GetConfig().Value;
            Assert.True(config.ObsObrigatoria);
            // The expected order is the order the purposes were given to SaveOpcoes.
            Assert.Equal(new[] { "Aula", "Reunião" }, config.Finalidades.Select(x => x.Descricao));
            Assert.Equal(new[] { true, false }, config.Finalidades.Select(x => x.Ativa));
        }

        [Fact]
        public void SaveOpcoes_ApagaAsQueFaltamNaLista_InsereAsDeIdZero_AtualizaAsOutras()
        {
            Guardar(true, new FinalidadeRequisicao { Descricao = "Aula", Ativa = true }, new FinalidadeRequisicao { Descricao = "Reunião", Ativa = true });
            var antes = ConfiguracoesService.GetConfig().Value.Finalidades;

            // The first purpose is kept by its Id with new text and Ativa left false, the second
            // is dropped by leaving it out, and one with Id 0 is added; the asserts expect the
            // kept one first and the new one second.
            Guardar(false, new FinalidadeRequisicao { Id = antes[0].Id, Descricao = "Aula prática" }, new FinalidadeRequisicao { Descricao = "Visita", Ativa = true });

            var config = ConfiguracoesService.GetConfig().Value;
            Assert.False(config.ObsObrigatoria);
            Assert.Equal(2, config.Finalidades.Count);
            Assert.Equal((antes[0].Id, "Aula prática", false), (config.Finalidades[0].Id, config.Finalidades[0].Descricao, config.Finalidades[0].Ativa));
            Assert.Equal("Visita", config.Finalidades[1].Descricao);
            // The left-out purpose must be gone from the list, not just marked inactive.
            Assert.DoesNotContain(config.Finalidades, x => x.Id == antes[1].Id);
        }

        [Fact]
        public void Regulamento_GuardadoLidoEApagado()
        {
            var bytes = new byte[] { 1, 2, 3 };
            // SaveRegulamento returns the new file Id, which GetConfig must then report together
            // with the name.
            int id = ConfiguracoesService.SaveRegulamento(new RegulamentoRequisicao { NomeFicheiro = "regras.pdf", Ficheiro = bytes }, "admin", "::1").Value;

            Assert.Equal(bytes, ConfiguracoesService.GetRegulamento().Value);
            var regulamento = ConfiguracoesService.GetConfig().Value.Regulamento;
            Assert.Equal((id, "regras.pdf"), (regulamento.IdFicheiro.Value, regulamento.NomeFicheiro));

            Assert.True(ConfiguracoesService.DeleteRegulamento(id, "admin", "::1").Success);
            // After the delete, reading fails with this message and no Ficheiro row is left, so
            // deleting removes the stored file as well as the settings link.
            Assert.Equal("Ficheiro não encontrado", ConfiguracoesService.GetRegulamento().Message);
            Assert.Equal(0, Contar("SELECT COUNT(*) FROM Ficheiro"));
        }

        [Fact]
        public void Regulamento_FicheiroVazioRecusadoESemRegulamentoNaoHaFicheiro()
        {
            // A zero-length file is refused, and with no regulation saved, reading gives the same
            // not-found message.
            Assert.False(ConfiguracoesService.SaveRegulamento(new RegulamentoRequisicao { NomeFicheiro = "vazio.pdf", Ficheiro = new byte[0] }, "admin", "::1").Success);
            Assert.Equal("Ficheiro não encontrado", ConfiguracoesService.GetRegulamento().Message);
        }
    }
}
