/*
 * Request models. Requisicao is a standalone read shape listing full RecursoSimples entries.
 * CriarRequisicao reuses BaseModel and lists only resource ids with quantities. AprovarRequisicao
 * carries one yes-or-no decision with an optional note.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Services.GestaoRecursos.Models
{
    /// <summary>
    /// Does not inherit BaseModel, so it declares its own Id, IdUtilizador and Obs.
    /// </summary>
    public class Requisicao
    {
        public int AnoLetivo { get; set; }
        public DateTime Data { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool Autorizacao { get; set; }
        public bool Devolucao { get; set; }
        public bool Cancelada { get; set; }
        /// <summary>
        /// Both the nullable id and the text are kept, so the text can be present when no id is
        /// set.
        /// </summary>
        public int? IdFinalidade { get; set; }
        public string Finalidade { get; set; }
        public int Id { get; set; }
        public int IdUtilizador { get; set; }
        public string Requisitante { get; set; }
        public string Obs { get; set; }
        public List<RecursoSimples> Recursos { get; set; }
    }
    public class RequisicaoDisponibilidade
    {
        public List<int> Ids { get; set; }
        public int AnoLetivo { get; set; }
    }

    public class CriarRequisicao : BaseModel
    {
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        /// <summary>
        /// Lists ids and counts, whereas Requisicao.Recursos holds full resource records.
        /// </summary>
        public List<RecursoQuantidade> Recursos { get; set; }
        public int? IdFinalidade { get; set; }
    }

    public class AprovarRequisicao
    {
        public int IdRequisicao { get; set; }
        /// <summary>
        /// Targets one resource within a request, so a multi-resource request may need one of these
        /// per resource.
        /// </summary>
        public int IdRecurso { get; set; }
        public int IdUtilizador { get; set; }
        /// <summary>
        /// Kept separate from IdUtilizador, so the requester and the deciding user can differ.
        /// </summary>
        public int IdValidador { get; set; }
        public bool Aprovar { get; set; }
        public string Observacao { get; set; }
    }
}
