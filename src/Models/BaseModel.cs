/*
 * Holds the identifier, owner id, name and free-text note that other models inherit.
 */
namespace galnevex.Services.GestaoRecursos.Models
{
    public class BaseModel
    {
        public int Id { get; set; }
        public int IdUtilizador { get; set; }
        public string Nome { get; set; }
        public string Obs { get; set; }
    }


}
