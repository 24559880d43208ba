/*
 * Resource-related models. RecursoQuantidade pairs a resource id with a count. RecursoSimples
 * extends BaseModel with hierarchy, flags, approval, location and quantity fields. RecursoToEdit
 * adds property and approver lists. RecursoDisponibilidade groups resource ids with a start and
 * end time.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Services.GestaoRecursos.Models
{
    public class RecursoQuantidade
    {
        public int IdRecurso { get; set; }
        /// <summary>
        /// Defaults to 1, so a request that omits the count asks for a single unit.
        /// </summary>
        public int Quantidade { get; set; } = 1;
    }
    public class RecursoSimples : BaseModel
    {
        /// <summary>
        /// Nullable, so a resource can have no parent.
        /// </summary>
        public int? IdPai { get; set; }
        public bool IsRecurso { get; set; }
        public bool Desativado { get; set; }
        public bool Autorizacao { get; set; }
        public bool Devolucao { get; set; }
        public bool PodeApagar { get; set; }
        public int? IdCategoria { get; set; }
        public int? IdAprovacao { get; set; }
        public bool Aprovada { get; set; }
        public string Motivo { get; set; }
        public DateTime? DataValidacao { get; set; }
        public int? NumInventario { get; set; }
        public string Local { get; set; }
        public string Edificio { get; set; }
        public string Piso { get; set; }
        public string Sala { get; set; }
        /// <summary>
        /// Also defaults to 1 when not supplied.
        /// </summary>
        public int Quantidade { get; set; } = 1;
    }

    public class RecursoToEdit : RecursoSimples
    {
        /// <summary>
        /// Neither list is initialised here, so both stay null unless a caller sets them.
        /// </summary>
        public List<RecursoPropriedade> Propriedades { get; set; }
        public List<AprovadorCategoria> Aprovadores { get; set; }
    }

    public class RecursoDisponibilidade
    {
        public List<int> Ids { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }
}
