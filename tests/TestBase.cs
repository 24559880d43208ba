// Test helper: each test gets a new SQLite file made by DBFactory through GESTAO_RECURSOS_DB, the host's
// users (Ana requests, Rui is a Supervisor, Joana approves), and bounded waits for the background messages.
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using galnevex.Services.Responses;
using InovarDal.IdentDataConnection;
using InovarServices.EnsinoBasico;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GestaoRecursos.Tests
{
    public abstract class TestBase : IDisposable
    {
        protected const int Ana = 1, Rui = 2, Joana = 3;
        protected static readonly int Ano = new AnoLectivoService().GetAnoLectivoActivo(1);
        protected static readonly DateTime Inicio = DateTime.Today.AddDays(14).AddHours(10);

        private readonly TarefasDoTeste tarefas = new TarefasDoTeste();

        protected TestBase()
        {
            Environment.SetEnvironmentVariable("GESTAO_RECURSOS_DB", Path.Combine(Path.GetTempPath(), "gestao-recursos-teste-" + Guid.NewGuid().ToString("N") + ".db"));
            Executar("INSERT INTO Utilizador (Id, Nome, Role) VALUES (1, 'Ana', 'Professor'), (2, 'Rui', 'Supervisor'), (3, 'Joana', 'Professor'), (4, ' ', 'Professor')");
        }

        // Lets the background messages of this test end on its own database before the next test starts.
        public void Dispose()
        {
            tarefas.Aguardar();
            tarefas.Dispose();
        }

        /// <summary>Waits for the background tasks started so far, so that a message not sent is told from a late one.</summary>
        protected void AguardarTarefas()
        {
            tarefas.Aguardar();
        }

        protected static void Executar(string sql, object param = null)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                db.Execute(sql, param);
            }
        }

        protected static int Contar(string sql, object param = null)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.ExecuteScalar<int>(sql, param);
            }
        }

        protected static int Categoria(string nome, params int[] aprovadores)
        {
            return RecursosService.Save(new RecursoToEdit
            {
                Nome = nome,
                Aprovadores = aprovadores.Select(id => new AprovadorCategoria { IdUtilizador = id }).ToList()
            }, "admin", "::1").Value;
        }

        protected static int Recurso(int? idPai, string nome, bool autorizacao = true)
        {
            return RecursosService.Save(new RecursoToEdit { IdPai = idPai, Nome = nome, IsRecurso = true, Autorizacao = autorizacao }, "admin", "::1").Value;
        }

        protected static Result<int> Reservar(DateTime inicio, params int[] recursos)
        {
            return RequisicoesService.Criar(new CriarRequisicao
            {
                IdUtilizador = Ana,
                AnoLetivo = Ano,
                Inicio = inicio,
                Fim = inicio.AddHours(2),
                Obs = "Aula",
                Recursos = recursos.Select(id => new RecursoQuantidade { IdRecurso = id }).ToList()
            }, "ana", "::1");
        }

        protected static Requisicao Consultar(int id)
        {
            return RequisicoesService.GetByRequisitante(Ano, Ana).Value.Single(x => x.Id == id);
        }

        /// <summary>Waits, at most 10 s, for count messages with that subject; returns (recipient, text), by recipient.</summary>
        protected static List<(int Destinatario, string Texto)> Mensagens(string assunto, int count)
        {
            for (int i = 0; ; i++)
            {
                using (var db = DBFactory.OpenDbConnection())
                {
                    var mensagens = db.Query<(int, string)>("SELECT IdDestinatario, Texto FROM Mensagem WHERE Assunto = @assunto ORDER BY IdDestinatario, Id",
                        new { assunto = "Gestor de Recursos — " + assunto }).AsList();
                    if (mensagens.Count >= count || i == 100)
                    {
                        return mensagens;
                    }
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Follows, through the TPL's own events, the tasks that this test's calls start (those queued while
    /// the test's execution context is current, and the tasks they start in turn) until they end.
    /// </summary>
    internal sealed class TarefasDoTeste : EventListener
    {
        private static readonly AsyncLocal<TarefasDoTeste> Atual = new AsyncLocal<TarefasDoTeste>();
        private readonly HashSet<int> pendentes = new HashSet<int>();

        public TarefasDoTeste()
        {
            Atual.Value = this;
        }

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Threading.Tasks.TplEventSource")
            {
                EnableEvents(source, EventLevel.Informational, (EventKeywords)0x42); // Tasks | TaskStops
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            lock (pendentes)
            {
                if (e.EventName == "TaskScheduled" && Atual.Value == this)
                {
                    pendentes.Add((int)e.Payload[2]);
                }
                else if (e.EventName == "TaskCompleted" && pendentes.Remove((int)e.Payload[2]))
                {
                    Monitor.PulseAll(pendentes);
                }
            }
        }

        /// <summary>Waits, at most 10 s, for every task followed to end.</summary>
        public void Aguardar()
        {
            var limite = DateTime.UtcNow.AddSeconds(10);
            lock (pendentes)
            {
                while (pendentes.Count > 0 && DateTime.UtcNow < limite)
                {
                    Monitor.Wait(pendentes, 100);
                }
            }
        }
    }
}
