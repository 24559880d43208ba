/*
 * Holds an import's row count, the success and failure tallies, and one ErroImportacao per failed
 * row with its line and reason.
 */
using System.Collections.Generic;

namespace galnevex.Services.GestaoRecursos.Models
{
    public class ErroImportacao
    {
        public int Linha { get; set; }
        public string Recurso { get; set; }
        public string Motivo { get; set; }
    }

    public class ResultadoImportacao
    {
        public int TotalLinhas { get; set; }
        public int Importados { get; set; }
        public int ComErro { get; set; }
        /// <summary>
        /// Starts empty rather than null, so errors can be added directly.
        /// </summary>
        public List<ErroImportacao> Erros { get; set; } = new List<ErroImportacao>();
    }
}
