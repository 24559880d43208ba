/*
 * Tests RecursosService on the tree of categories and resources, using each test's own database.
 * The tests cover saving and reading back resources with their properties and approvers, moving
 * nodes, and deleting subtrees. They also cover the distinct-value lookups and the availability
 * query used when requesting. Categories are nodes saved without IsRecurso, and resources hang
 * under them through IdPai. Some tests book through TestBase.Reservar, which always books two
 * hours from the given start, to show how a booking blocks deletion or availability.
 */
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using Xunit;

namespace GestaoRecursos.Tests
{
    public class RecursosTests : TestBase
    {
        [Fact]
        public void Save_GuardaRecursoPropriedadesEAprovadores_QueGetToEditDevolve()
        {
            // Rui and Joana become the category's approvers.
            int categoria = Categoria("Salas", Rui, Joana);
            int sala = RecursosService.Save(new RecursoToEdit
            {
                IdPai = categoria,
                Nome = "Auditório",
                IsRecurso = true,
                Autorizacao = true,
                NumInventario = 7,
                Sala = "A1",
                Obs = "Grande",
                Propriedades = new List<RecursoPropriedade> { new RecursoPropriedade { Nome = "Lugares", Valor = "120" }, new RecursoPropriedade { Nome = "Cor", Valor = "Azul" } }
            }, "admin", "::1").Value;

            var recurso = RecursosService.GetToEdit(sala, categoria).Value;
            Assert.Equal(("Auditório", categoria, true, 7, "A1", "Grande"), (recurso.Nome, recurso.IdPai.Value, recurso.Autorizacao, recurso.NumInventario.Value, recurso.Sala, recurso.Obs));
            // Properties come back sorted by name: Cor before Lugares, although they were saved
            // the other way round.
            Assert.Equal(new[] { "Cor", "Lugares" }, recurso.Propriedades.Select(x => x.Nome));
            // An unbooked resource can be deleted; the booking below turns PodeApagar off.
            Assert.True(recurso.PodeApagar);

            var aprovadores = RecursosService.GetToEdit(categoria, 0).Value.Aprovadores;
            Assert.Equal(new[] { "Rui", "Joana" }, aprovadores.Select(x => x.Nome));
            // The approvers come back active, although Categoria sets only IdUtilizador.
            Assert.All(aprovadores, x => Assert.True(x.Ativo));

            Reservar(Inicio, sala);
            Assert.False(RecursosService.GetToEdit(sala, categoria).Value.PodeApagar);
        }

        [Fact]
        public void Save_ApagaOsAprovadoresNaoEnviados_AtualizaOsOutrosESubstituiAsPropriedades()
        {
            int categoria = Categoria("Salas", Rui, Joana);
            var editar = RecursosService.GetToEdit(categoria, 0).Value;
            // Rui is dropped from the list and Joana is deactivated, so Save must delete the
            // approver that was not sent and update the one that was.
            editar.Aprovadores = editar.Aprovadores.Where(x => x.IdUtilizador == Joana).ToList();
            editar.Aprovadores[0].Ativo = false;
            editar.Propriedades = new List<RecursoPropriedade> { new RecursoPropriedade { Nome = "Piso", Valor = "0" } };
            RecursosService.Save(editar, "admin", "::1");
            editar.Propriedades = new List<RecursoPropriedade> { new RecursoPropriedade { Nome = "Piso", Valor = "1" } };
            // Saving a second time with Piso=1 must replace the Piso=0 row, since Single below
            // fails on two properties.
            RecursosService.Save(editar, "admin", "::1");

            var depois = RecursosService.GetToEdit(categoria, 0).Value;
            Assert.Equal((Joana, false), (depois.Aprovadores.Single().IdUtilizador, depois.Aprovadores.Single().Ativo));
            Assert.Equal("1", depois.Propriedades.Single().Valor);
            // editar carries the Id from GetToEdit, so both saves updated the same node instead of
            // inserting new ones.
            Assert.Single(RecursosService.GetAll());
        }

        [Fact]
        public void ChangePai_MudaACategoriaOuPassaParaARaiz()
        {
            int salas = Categoria("Salas"), laboratorios = Categoria("Laboratórios");
            int sala = Recurso(salas, "Sala 1");

            // A node cannot be its own parent.
            Assert.False(RecursosService.ChangePai(salas, salas, "admin", "::1").Success);
            // A resource cannot be a parent, and the failed moves leave Salas at the root.
            Assert.False(RecursosService.ChangePai(salas, sala, "admin", "::1").Success);
            Assert.Null(RecursosService.GetAll().Single(x => x.Id == salas).IdPai);
            Assert.True(RecursosService.ChangePai(sala, laboratorios, "admin", "::1").Success);
            Assert.Equal(laboratorios, RecursosService.GetAll().Single(x => x.Id == sala).IdPai);
            // Passing null moves the resource back to the root.
            RecursosService.ChangePai(sala, null, "admin", "::1");
            Assert.Null(RecursosService.GetAll().Single(x => x.Id == sala).IdPai);
        }

        [Fact]
        public void Delete_ApagaASubarvoreComPropriedadesEAprovadores()
        {
            // This category and its Rui approver lie outside the deleted subtree, so they must
            // survive.
            int outra = Categoria("Outra", Rui);
            int categoria = Categoria("Informática", Joana);
            int sub = Categoria("Portáteis", Rui);
            RecursosService.ChangePai(sub, categoria, "admin", "::1");
            RecursosService.Save(new RecursoToEdit { IdPai = sub, Nome = "PC", IsRecurso = true, Propriedades = new List<RecursoPropriedade> { new RecursoPropriedade { Nome = "Cor", Valor = "Preto" } } }, "admin", "::1");

            // Deleting Informática must also remove Portáteis beneath it and the PC under
            // Portáteis.
            Assert.True(RecursosService.Delete(categoria).Success);

            Assert.Equal(new[] { outra }, RecursosService.GetAll().Select(x => x.Id));
            Assert.Equal(0, Contar("SELECT COUNT(*) FROM gr_PropriedadesRecurso"));
            // The one approver row left is Outra's Rui. Joana's row and Portáteis' Rui row went
            // with the subtree.
            Assert.Equal(1, Contar("SELECT COUNT(*) FROM gr_GestaoRecursosAprovador"));
        }

        [Fact]
        public void Delete_CategoriaComUmRecursoRequisitadoNaSubarvoreFica()
        {
            int categoria = Categoria("Informática");
            int sub = Categoria("Portáteis");
            RecursosService.ChangePai(sub, categoria, "admin", "::1");
            // The booked resource sits two levels below the category being deleted.
            Reservar(Inicio, Recurso(sub, "PC"));

            Assert.False(RecursosService.GetToEdit(categoria, 0).Value.PodeApagar);
            Assert.False(RecursosService.Delete(categoria).Success);
            // Categoria, sub and PC all remain: the refusal deletes nothing.
            Assert.Equal(3, RecursosService.GetAll().Count);
        }

        [Fact]
        public void Delete_IdInvalidoOuInexistente()
        {
            Assert.Equal("ID inválido.", RecursosService.Delete(0).Message);
            // An id of 0 and an id with no row get different messages.
            Assert.Equal("Nenhum recurso encontrado para apagar.", RecursosService.Delete(99).Message);
        }

        [Fact]
        public void GetAllNames_DevolveOsNomesDistintosDasPropriedades()
        {
            foreach (var nome in new[] { "PC1", "PC2" })
            {
                RecursosService.Save(new RecursoToEdit { Nome = nome, IsRecurso = true, Propriedades = new List<RecursoPropriedade> { new RecursoPropriedade { Nome = "Cor", Valor = nome }, new RecursoPropriedade { Nome = "Marca", Valor = "X" } } }, "admin", "::1");
            }

            // Cor and Marca each appear on two resources but come back once; the list is sorted
            // because its order is not asserted.
            Assert.Equal(new[] { "Cor", "Marca" }, RecursosService.GetAllNames().OrderBy(x => x));
        }

        [Fact]
        public void GetLocalizacoes_ValoresDistintosOrdenadosSemBrancos()
        {
            RecursosService.Save(new RecursoToEdit { Nome = "A", Local = "Sede", Edificio = "B", Piso = "1", Sala = "12" }, "admin", "::1");
            // The Piso " " is blank, so it must be left out of the Pisos list.
            RecursosService.Save(new RecursoToEdit { Nome = "B", Local = "Sede", Edificio = "A", Piso = " ", Sala = "3" }, "admin", "::1");

            var localizacoes = RecursosService.GetLocalizacoes();
            Assert.Equal(new[] { "Sede" }, localizacoes.Locais);
            Assert.Equal(new[] { "A", "B" }, localizacoes.Edificios);
            Assert.Equal(new[] { "1" }, localizacoes.Pisos);
            // "12" sorts before "3", so Salas are ordered as text, not as numbers.
            Assert.Equal(new[] { "12", "3" }, localizacoes.Salas);
        }

        [Fact]
        public void GetUtilizadores_OrdenadosPorNomeSemNomesEmBranco()
        {
            // TestBase adds four users, and the one named " " is excluded.
            Assert.Equal(new[] { "Ana", "Joana", "Rui" }, RecursosService.GetUtilizadores().Value.Select(x => x.Nome));
        }

        [Fact]
        public void GetIdsIndisponiveis_SobrepostaEEncostadaOcupam_SeparadaECanceladaNao()
        {
            int sala = Recurso(null, "Sala", false), outra = Recurso(null, "Outra", false);
            Reservar(Inicio, sala);
            // A booking for outra on the next day that is then cancelled.
            int cancelada = Reservar(Inicio.AddDays(1), outra).Value;
            RequisicoesService.Cancelar(cancelada, "ana", "::1");

            // sala is booked from Inicio to Inicio+2h, so the window from 1h to 3h overlaps it.
            Assert.Equal(new[] { sala }, RecursosService.GetIdsIndisponiveisParaRequisitar(Inicio.AddHours(1), Inicio.AddHours(3)));
            // The window starts exactly where sala's booking ends and still counts as taken. The
            // third argument limits the check to the given ids.
            Assert.Equal(new[] { sala }, RecursosService.GetIdsIndisponiveisParaRequisitar(Inicio.AddHours(2), Inicio.AddHours(3), new[] { sala }));
            // A window starting an hour after the booking ends finds nothing.
            Assert.Empty(RecursosService.GetIdsIndisponiveisParaRequisitar(Inicio.AddHours(3), Inicio.AddHours(4)));
            // Limited to outra, sala's overlap is not reported.
            Assert.Empty(RecursosService.GetIdsIndisponiveisParaRequisitar(Inicio.AddHours(1), Inicio.AddHours(3), new[] { outra }));
            // outra's only booking that day was cancelled, so it does not occupy the slot.
            Assert.Empty(RecursosService.GetIdsIndisponiveisParaRequisitar(Inicio.AddDays(1), Inicio.AddDays(1).AddHours(1)));
        }
    }
}
