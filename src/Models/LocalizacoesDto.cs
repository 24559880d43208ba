using System.Collections.Generic;

namespace galnevex.Services.GestaoRecursos.Models
{
    /// <summary>
    /// The distinct location values in use, one list per level.
    /// </summary>
    public class LocalizacoesDto
    {
        public List<string> Locais { get; set; }
        public List<string> Edificios { get; set; }
        public List<string> Pisos { get; set; }
        public List<string> Salas { get; set; }
    }
}
