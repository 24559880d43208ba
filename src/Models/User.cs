/*
 * Approver models: a bare id and name, or a link between a category and a user.
 */
namespace galnevex.Services.GestaoRecursos.Models
{
    public class AprovadorCategoriaSimples
    {
        public int Id { get; set; }
        public string Nome { get; set; }
    }
    public class AprovadorCategoria
    {
        public int Id { get; set; }
        public int IdCategoria { get; set; }
        public int IdUtilizador { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Defaults to true, so a newly built link counts as active.
        /// </summary>
        public bool Ativo { get; set; } = true;
    }
}
