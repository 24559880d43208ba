/*
 * Declares the resource module's tables as classes whose Alias gives the table name: resources
 * arranged as a tree through IdPai, name/value properties per resource, requisitions with their
 * resource lines, approval decisions, per-category approvers, purposes and the module settings.
 * Rows refer to one another only by plain int Ids (IdRecurso, IdRequisicao, IdAprovacao,
 * IdFinalidade, IdCategoria), with no navigation properties, so any joining is done by the code
 * that reads them. Each class inherits Id and the audit columns from EntidadeAuditada, which the
 * save helpers fill.
 */
using System;
using ServiceStack.DataAnnotations;

namespace InovarDal.IdentOrmModel
{
    // Tables of the resource-management module; the columns are the property names, and Id and
    // the audit columns come from EntidadeAuditada.

    [Alias("gr_Recurso")]
    public class Recurso : EntidadeAuditada
    {
        /// <summary>
        /// Null marks a top-level node; the example saves a category without IdPai and a resource
        /// whose IdPai is that category's Id.
        /// </summary>
        public int? IdPai { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Categories and resources share this table; the example saves the category with false and
        /// the room under it with true.
        /// </summary>
        public bool IsRecurso { get; set; }
        public bool Desativado { get; set; }
        public bool RequerAutorizacao { get; set; }
        public bool RequerDevolucao { get; set; }
        public int? NumInventario { get; set; }
        public string Local { get; set; }
        public string Edificio { get; set; }
        public string Piso { get; set; }
        public string Sala { get; set; }
        public string Observacao { get; set; }
    }

    [Alias("gr_PropriedadesRecurso")]
    public class PropriedadesRecurso : EntidadeAuditada
    {
        public int IdRecurso { get; set; }
        public string Nome { get; set; }
        public string Valor { get; set; }
    }

    [Alias("gr_Requisicao")]
    public class Requisicao : EntidadeAuditada
    {
        public int AnoLetivo { get; set; }
        public int IdUtilizador { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public string Observacao { get; set; }
        /// <summary>
        /// Recurso has flags of the same names; here they are stored on the requisition row itself.
        /// </summary>
        public bool RequerAutorizacao { get; set; }
        public bool RequerDevolucao { get; set; }
        public bool Cancelada { get; set; }
        public int? IdFinalidade { get; set; }
    }

    [Alias("gr_RequisicaoRecurso")]
    public class RequisicaoRecurso : EntidadeAuditada
    {
        public int IdRequisicao { get; set; }
        public int IdRecurso { get; set; }
        public int Quantidade { get; set; }
        /// <summary>
        /// The approval link is held per resource line, not per requisition, and may be null.
        /// </summary>
        public int? IdAprovacao { get; set; }
    }

    [Alias("gr_RequisicaoAprovacao")]
    public class RequisicaoAprovacao : EntidadeAuditada
    {
        public bool Aprovada { get; set; }
        public DateTime Data { get; set; }
        public string Motivo { get; set; }
        public int IdUtilizador { get; set; }
    }

    [Alias("gr_GestaoRecursosAprovador")]
    public class GestaoRecursosAprovador : EntidadeAuditada
    {
        public int IdCategoria { get; set; }
        public int IdUtilizador { get; set; }
        public bool Ativo { get; set; }
    }

    [Alias("gr_GestaoRecursosFinalidade")]
    public class GestaoRecursosFinalidade : EntidadeAuditada
    {
        public string Descricao { get; set; }
        public bool Ativa { get; set; }
    }

    [Alias("gr_GestaoRecursosConfiguracoes")]
    public class GestaoRecursosConfiguracoes : EntidadeAuditada
    {
        public bool ObsObrigatoria { get; set; }
        public int? IdFicheiroRegulamento { get; set; }
        public string NomeFicheiroRegulamento { get; set; }
    }
}
