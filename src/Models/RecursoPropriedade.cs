/*
 * One name/value pair attached to the resource identified by IdRecurso.
 */
namespace galnevex.Services.GestaoRecursos.Models
{
    public class RecursoPropriedade
    {
        public int Id { get; set; }
        public int IdRecurso { get; set; }
        public string Nome { get; set; }
        public string Valor { get; set; }
    }
}
