// The start: does the host's part (a database, two users, one of them a Supervisor) and calls the services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using InovarDal.IdentDataConnection;
using InovarServices.EnsinoBasico;

// With no file named, a fresh path in the temp folder is set, so each such run gets a new file
// that DBFactory fills with the schema on first open.
if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GESTAO_RECURSOS_DB")))
{
    Environment.SetEnvironmentVariable("GESTAO_RECURSOS_DB", Path.Combine(Path.GetTempPath(), "gestao-recursos-" + Guid.NewGuid().ToString("N") + ".db"));
}
Console.WriteLine("Database: " + Environment.GetEnvironmentVariable("GESTAO_RECURSOS_DB"));

using (var db = DBFactory.OpenDbConnection())
{
    // INSERT OR REPLACE keeps users 1 and 2 in place when the variable names a file used before;
    // user 2 becomes the category's approver below and user 1 makes the requisition.
    db.Execute("INSERT OR REPLACE INTO Utilizador (Id, Nome, Role) VALUES (1, 'Ana Professora', 'Professor'), (2, 'Rui Supervisor', 'Supervisor')");
}

var categoria = RecursosService.Save(new RecursoToEdit
{
    Nome = "Salas",
    Aprovadores = new List<AprovadorCategoria> { new AprovadorCategoria { IdUtilizador = 2 } }
}, "exemplo", "127.0.0.1");
// The room sits under the category through the Value returned above, so the category has to be
// saved first.
var sala = RecursosService.Save(new RecursoToEdit
{
    IdPai = categoria.Value,
    Nome = "Auditório",
    IsRecurso = true,
    Autorizacao = true,
    Sala = "A1"
}, "exemplo", "127.0.0.1");

foreach (var recurso in RecursosService.GetAll())
{
    Console.WriteLine($"Recurso {recurso.Id}: {recurso.Nome} (pai {recurso.IdPai}, recurso {recurso.IsRecurso}, autorização {recurso.Autorizacao})");
}
var config = ConfiguracoesService.GetConfig().Value;
Console.WriteLine($"Configuração: observação obrigatória {config.ObsObrigatoria}, {config.Finalidades.Count} finalidades");

int anoLetivo = new AnoLectivoService().GetAnoLectivoActivo(1);
DateTime inicio = DateTime.Today.AddDays(7).AddHours(10);
var criada = RequisicoesService.Criar(new CriarRequisicao
{
    IdUtilizador = 1,
    AnoLetivo = anoLetivo,
    Inicio = inicio,
    Fim = inicio.AddHours(2),
    Obs = "Reunião de pais",
    Recursos = new List<RecursoQuantidade> { new RecursoQuantidade { IdRecurso = sala.Value } }
}, "ana", "127.0.0.1");
Console.WriteLine($"Requisição criada: {criada.Success} {criada.Value}");

// Value is used without checking Success, so this assumes the query succeeded.
foreach (var requisicao in RequisicoesService.GetByRequisitante(anoLetivo, 1).Value)
{
    Console.WriteLine($"Requisição {requisicao.Id} de {requisicao.Requisitante}: {requisicao.Inicio:g} a {requisicao.Fim:g}, "
        + string.Join(", ", requisicao.Recursos.Select(x => x.Nome)));
}

// The notifications are sent from a background task.
using (var db = DBFactory.OpenDbConnection())
{
    // Polls at most 50 times, 100 ms apart (about five seconds), and stops once any Mensagem row
    // exists; if none appears in time, the loop below prints nothing.
    for (int i = 0; i < 50 && db.ExecuteScalar<int>("SELECT COUNT(*) FROM Mensagem") == 0; i++)
    {
        Thread.Sleep(100);
    }
    foreach (var mensagem in db.Query("SELECT IdDestinatario, Assunto, Texto FROM Mensagem"))
    {
        Console.WriteLine($"Mensagem para {mensagem.IdDestinatario}: {mensagem.Assunto}: {mensagem.Texto}");
    }
}
