// The start: does the host's part (a database, two users, one of them a Supervisor) and calls the services.
using System;
using System.Collections.Generic;
using System.IO;
using Dapper;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using InovarDal.IdentDataConnection;

if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GESTAO_RECURSOS_DB")))
{
    Environment.SetEnvironmentVariable("GESTAO_RECURSOS_DB", Path.Combine(Path.GetTempPath(), "gestao-recursos-" + Guid.NewGuid().ToString("N") + ".db"));
}
Console.WriteLine("Database: " + Environment.GetEnvironmentVariable("GESTAO_RECURSOS_DB"));

using (var db = DBFactory.OpenDbConnection())
{
    db.Execute("INSERT OR REPLACE INTO Utilizador (Id, Nome, Role) VALUES (1, 'Ana Professora', 'Professor'), (2, 'Rui Supervisor', 'Supervisor')");
}

var categoria = RecursosService.Save(new RecursoToEdit
{
    Nome = "Salas",
    Aprovadores = new List<AprovadorCategoria> { new AprovadorCategoria { IdUtilizador = 2 } }
}, "exemplo", "127.0.0.1");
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
