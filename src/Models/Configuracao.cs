/*
 * Plain data classes with no behaviour. A Configuracao carries a mandatory-note flag, one
 * RegulamentoRequisicao describing an optional file, and a list of FinalidadeRequisicao entries.
 */
using System.Collections.Generic;

namespace galnevex.Services.GestaoRecursos.Models
{
    public class Configuracao
    {
        public bool ObsObrigatoria { get; set; }
        /// <summary>
        /// Starts as an empty instance, so a new Configuracao can be read without a null check
        /// unless a caller assigns null.
        /// </summary>
        public RegulamentoRequisicao Regulamento { get; set; } = new RegulamentoRequisicao();
        public List<FinalidadeRequisicao> Finalidades { get; set; } = new List<FinalidadeRequisicao>();
    }

    public class RegulamentoRequisicao
    {
        /// <summary>
        /// Nullable, so a regulation with no stored file can leave this unset.
        /// </summary>
        public int? IdFicheiro { get; set; }
        public byte[] Ficheiro;
        public string NomeFicheiro { get; set; }
    }

    public class FinalidadeRequisicao
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public bool Ativa { get; set; }
    }
}
