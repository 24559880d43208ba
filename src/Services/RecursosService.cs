/*
 * Keeps a tree of categories and resources stored as Recurso rows, where IdPai points to the
 * parent. It serves lists and the edit form, saves a node together with its properties and
 * category approvers, moves and deletes whole subtrees, finds resources that are already booked in
 * a period, and bulk-imports resources from an Excel sheet. Each database step opens its own
 * connection through DBFactory, and only Save wraps its writes in a transaction. Subtree work goes
 * through GetFilhos, a recursive query that returns the node itself plus all its descendants, and
 * that list drives the deletion and move checks. Failures mostly come back as Result values with a
 * Portuguese message instead of exceptions.
 */
using ExcelDataReader;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Requisicao = InovarDal.IdentOrmModel.Requisicao;

namespace galnevex.Services.GestaoRecursos.Services
{
    /// <summary>
    /// Every member is static and the class has no fields, so calls share nothing but the database.
    /// </summary>
    public class RecursosService
    {
        /// <summary>
        /// Reads every Recurso row with no filter or ordering, so deactivated rows and both
        /// categories and resources are included. GetLocalizacoes builds its lists from this
        /// output.
        /// </summary>
        public static List<RecursoSimples> GetAll()
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.Select<Recurso>()
                    .Select(x => new RecursoSimples()
                    {
                        Id = x.Id,
                        IdPai = x.IdPai,
                        IsRecurso = x.IsRecurso,
                        Nome = x.Nome,
                        Desativado = x.Desativado,
                        Autorizacao = x.RequerAutorizacao,
                        Devolucao = x.RequerDevolucao,
                        NumInventario = x.NumInventario,
                        Local = x.Local,
                        Edificio = x.Edificio,
                        Piso = x.Piso,
                        Sala = x.Sala,
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// With id 0 or below this returns the defaults of a fresh Recurso for a create form. With
        /// a positive id it loads the row, its properties, whether deletion is allowed and, when
        /// there are any, the approvers stored against that id.
        /// </summary>
        public static Result<RecursoToEdit> GetToEdit(int id, int idPai)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                Recurso rec = null;
                List<PropriedadesRecurso> properties = new List<PropriedadesRecurso>();
                List<AprovadorCategoria> aprovadores = new List<AprovadorCategoria>();
                // Stays false for a new record, so a blank form reports PodeApagar as true.
                bool cannotDelete = false;

                if (id > 0)
                {
                    rec = db.GetById<Recurso>(id);
                    properties = db.Select<PropriedadesRecurso>(x => x.IdRecurso == id);
                    // Deletion is blocked if any booking line references this resource or one below
                    // it, whatever its state.
                    var idsSubarvore = GetFilhos(id).Select(x => x.Id).ToList();
                    // Uses the same subtree and the same count test as Delete, so the flag shown
                    // on the form agrees with what Delete will accept.
                    cannotDelete = db.Count<RequisicaoRecurso>(x => idsSubarvore.Contains(x.IdRecurso)) > 0;

                    // Approvers are keyed by IdCategoria equal to this node's id. They are loaded
                    // here whatever IsRecurso is, but Save only writes them for categories.
                    List<GestaoRecursosAprovador> aprovadoresDb = db.SelectParam<GestaoRecursosAprovador>(x => x.IdCategoria == id);

                    if (aprovadoresDb.Any())
                    {
                        // Names are fetched in one batch for the distinct user ids. Each
                        // approver's name is then looked up with string.Empty as the default
                        // passed to Try.
                        Dictionary<int, string> nomesUsers = UtilizadorService.HashNomesUtilizadores(aprovadoresDb.Select(x => x.IdUtilizador).Distinct());

                        aprovadores = aprovadoresDb.Select(x => new AprovadorCategoria()
                        {
                            Id = x.Id,
                            IdCategoria = x.IdCategoria,
                            IdUtilizador = x.IdUtilizador,
                            Nome = nomesUsers.Try(x.IdUtilizador, string.Empty),
                            Ativo = x.Ativo
                        }).ToList();
                    }
                }
                else
                {
                    rec = new Recurso();
                }

                // Properties are sent sorted by Nome, whatever order they were stored in.
                return Result<RecursoToEdit>.FromOk(new RecursoToEdit()
                {
                    Id = rec.Id,
                    IdPai = rec.IdPai,
                    Nome = rec.Nome,
                    NumInventario = rec.NumInventario,
                    Local = rec.Local,
                    Edificio = rec.Edificio,
                    Piso = rec.Piso,
                    Sala = rec.Sala,
                    IsRecurso = rec.IsRecurso,
                    Autorizacao = rec.RequerAutorizacao,
                    Devolucao = rec.RequerDevolucao,
                    Desativado = rec.Desativado,
                    Obs = rec.Observacao,
                    PodeApagar = !cannotDelete,//se existirem requisições não pode apagar
                    Propriedades = properties.Select(p => new RecursoPropriedade()
                    {
                        Id = p.Id,
                        IdRecurso = p.IdRecurso,
                        Nome = p.Nome,
                        Valor = p.Valor
                    })
                    .OrderBy(p => p.Nome)
                    .ToList(),
                    Aprovadores = aprovadores,
                });
            }
        }

        /// <summary>
        /// Returns the ids of resources that have a non-cancelled booking overlapping the period. A
        /// resource with several such bookings can appear more than once, because the SQL has no
        /// DISTINCT.
        /// </summary>
        public static List<int> GetIdsIndisponiveisParaRequisitar(DateTime inicio, DateTime fim, IEnumerable<int> idsRecursos = null)
        {
            // An unset start or end means the period has not been chosen yet, so nothing is
            // reported as unavailable.
            if (inicio == DateTime.MinValue || fim == DateTime.MinValue)
            {
                return new List<int>();
            }

            List<int> ids = new List<int>();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // The join selects IdRecurso from booking lines joined to their booking. The WHERE
                // clause is appended as raw text that names gr_Requisicao and
                // gr_RequisicaoRecurso, so those names have to match the tables the builder emits.
                // The closed-interval test treats touching ends as a clash: a booking from 10:00
                // to 12:00 blocks a query from 12:00 to 13:00, since 10:00 <= 13:00 and 12:00 >=
                // 12:00.
                string sql = new JoinSqlBuilder<RequisicaoRecurso, RequisicaoRecurso>()
                .Join<Requisicao, RequisicaoRecurso>(x => x.Id, z => z.IdRequisicao)
                .Select<RequisicaoRecurso>(x => x.IdRecurso)
                .ToSql()
                    + " WHERE gr_Requisicao.Cancelada = 0 AND gr_Requisicao.Inicio <= @fim AND gr_Requisicao.Fim >= @inicio";

                if (idsRecursos != null && idsRecursos.Any())
                {
                    // The ids are ints and are written straight into the SQL as a CSV list. When
                    // idsRecursos is null or empty there is no filter, and every booked resource
                    // is checked.
                    sql += string.Format(" AND gr_RequisicaoRecurso.IdRecurso IN ({0})", idsRecursos.ToCsv());
                }

                ids = db.SqlList<int>(sql, new { inicio, fim });
            }
            return ids;
        }

        /// <summary>
        /// Creates or updates one node, then replaces its properties and, for a category,
        /// reconciles its approvers, all in one transaction. It returns the saved id and also
        /// writes that id back into the incoming DTO.
        /// </summary>
        public static Result<int> Save(RecursoToEdit recurso, string user, string ip)
        {
            if (recurso == null)
            {
                return Result<int>.FromError("Erro ao gravar recurso.");
            }

            // This audit string is passed to every Save and written to ModifiedBy on updates.
            string userBD = GetUser(user, ip);

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                using (IDbTransaction transaction = db.OpenTransaction())
                {
                    try
                    {
                        //======================
                        //Grava Recurso
                        //======================
                        Recurso rec = null;
                        // If a positive Id matches no row, GetByIdParam gives null and the check
                        // below falls back to a new Recurso, exactly as for Id 0.
                        if (recurso.Id > 0)
                        {
                            rec = db.GetByIdParam<Recurso>(recurso.Id);
                        }
                        if (rec == null)
                        {
                            rec = new Recurso();
                        }

                        rec.IdPai = recurso.IdPai;
                        rec.Nome = recurso.Nome;
                        rec.NumInventario = recurso.NumInventario;
                        rec.Local = recurso.Local;
                        rec.Edificio = recurso.Edificio;
                        rec.Piso = recurso.Piso;
                        rec.Sala = recurso.Sala;
                        rec.IsRecurso = recurso.IsRecurso;
                        rec.RequerAutorizacao = recurso.Autorizacao;
                        rec.RequerDevolucao = recurso.Devolucao;
                        rec.Desativado = recurso.Desativado;
                        rec.Observacao = recurso.Obs;

                        // Save fills rec.Id on insert, and the property and approver rows below
                        // need that id as their foreign key.
                        rec.Save(db, userBD);
                        recurso.Id = rec.Id;

                        //======================
                        //Grava Propriedades
                        //======================
                        //clean properties
                        db.Delete<PropriedadesRecurso>(p => p.IdRecurso == rec.Id);

                        //insert properties
                        if (recurso.Propriedades != null && recurso.Propriedades.Any())
                        {
                            // The rows for this resource were just deleted, so each incoming
                            // property is inserted fresh. Property ids therefore change on every
                            // save, and a null or empty list leaves the resource with no
                            // properties.
                            foreach (RecursoPropriedade propriedade in recurso.Propriedades)
                            {
                                PropriedadesRecurso item = new PropriedadesRecurso()
                                {
                                    IdRecurso = rec.Id,
                                    Nome = propriedade.Nome,
                                    Valor = propriedade.Valor
                                };

                                item.Save(db, userBD);
                            }
                        }

                        //=============================
                        //Grava Aprovadores Categorias
                        //=============================
                        if (!rec.IsRecurso && recurso.Aprovadores != null)
                        {
                            // This block runs only for categories with a non-null list. A null
                            // list leaves stored approvers untouched, while an empty list deletes
                            // them all. Incoming entries with Id above zero are the stored rows to
                            // keep.
                            List<int> idsRecebidos = recurso.Aprovadores.Where(x => x.Id > 0).Select(x => x.Id).ToList();

                            //apagar aprovadores na BD que não vêm
                            foreach (GestaoRecursosAprovador apr in db.SelectParam<GestaoRecursosAprovador>(x => x.IdCategoria == rec.Id)
                                                .Where(x => !idsRecebidos.Contains(x.Id)).ToList())
                            {
                                // Deletions run before the inserts below. New rows get ids that
                                // are not in idsRecebidos, and this order keeps them from being
                                // removed straight away.
                                db.DeleteById<GestaoRecursosAprovador>(apr.Id);
                            }

                            foreach (AprovadorCategoria aprCat in recurso.Aprovadores)
                            {
                                // Id 0 means a new approver for this category. Any other id
                                // updates only Ativo and the audit fields of the row with that id,
                                // so the user and the category of an existing approver are never
                                // changed here.
                                if (aprCat.Id == 0)
                                {
                                    //insert
                                    GestaoRecursosAprovador item = new GestaoRecursosAprovador()
                                    {
                                        IdCategoria = rec.Id,
                                        IdUtilizador = aprCat.IdUtilizador,
                                        Ativo = aprCat.Ativo,
                                    };

                                    item.Save(db, userBD);
                                }
                                else
                                {
                                    //update
                                    db.UpdateOnly(new GestaoRecursosAprovador() { Ativo = aprCat.Ativo, ModifiedBy = userBD, ModifiedOn = DateTime.Now },
                                        x => new { x.Ativo, x.ModifiedBy, x.ModifiedOn }, x => x.Id == aprCat.Id);
                                }
                            }
                        }

                        // The commit comes only after the resource, its properties and its
                        // approvers are all written. Any exception before it rolls back all three
                        // and is returned as an error that carries the exception message.
                        transaction.Commit();

                        return Result<int>.FromOk(rec.Id);
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        return Result<int>.FromError("Erro ao gravar recurso: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a node under another parent, or to the root when idPai is null. A non-positive
        /// idRecurso is treated as nothing to do and still returns success.
        /// </summary>
        public static Result ChangePai(int idRecurso, int? idPai, string user, string ip)
        {
            if (idRecurso <= 0)
            {
                return Result.FromOk();
            }

            // The audit string is built before the connection opens and is stored in ModifiedBy by
            // the update below.
            string userBD = GetUser(user, ip);

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                try
                {
                    // A category cannot move under itself or one of its descendants.
                    if (idPai.HasValue && GetFilhos(idRecurso).Any(x => x.Id == idPai.Value))
                    {
                        // GetFilhos includes the node itself, so choosing the node as its own
                        // parent is rejected too. Example: for A > B > C, moving A under C fails
                        // because GetFilhos(A) returns A, B and C.
                        return Result.FromError("Não é possível mover uma categoria para dentro de si própria ou de uma subcategoria.");
                    }

                    // Only IdPai and the audit columns change. Descendants move along with the
                    // node because they still point to it.
                    db.UpdateOnly(new Recurso() { IdPai = idPai, ModifiedBy = userBD, ModifiedOn = DateTime.Now },
                                    x => new { x.IdPai, x.ModifiedBy, x.ModifiedOn }, x => x.Id == idRecurso);
                    return Result.FromOk();
                }
                catch (Exception ex)
                {
                    return Result.FromError("Erro ao mover recurso: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes a node and its whole subtree, its properties and any approvers keyed to those
        /// ids. It refuses when any node in the subtree has a booking line.
        /// </summary>
        public static Result Delete(int id)
        {
            if (id <= 0)
            {
                return Result.FromError("ID inválido.");
            }

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                try
                {
                    IEnumerable<int> idsParaApagar = GetFilhos(id).Select(x => x.Id).ToList();

                    if (idsParaApagar == null || !idsParaApagar.Any())
                    {
                        // GetFilhos returns nothing when the id matches no row, so an unknown id
                        // ends here.
                        return Result.FromError("Nenhum recurso encontrado para apagar.");
                    }

                    // A booked resource anywhere in the subtree blocks the deletion.
                    if (db.Count<RequisicaoRecurso>(x => idsParaApagar.Contains(x.IdRecurso)) > 0)
                    {
                        // This applies the same subtree count rule as GetToEdit, whatever the
                        // state of the booking.
                        return Result.FromError("Não é possível apagar: há requisições deste recurso ou de recursos abaixo dele.");
                    }

                    // The rows go first, then the properties and approvers keyed by any id in the
                    // subtree, so nested categories lose their approvers as well.
                    db.DeleteByIds<Recurso>(idsParaApagar);

                    db.Delete<PropriedadesRecurso>(x => idsParaApagar.Contains(x.IdRecurso));

                    db.Delete<GestaoRecursosAprovador>(x => idsParaApagar.Contains(x.IdCategoria));

                    return Result.FromOk();
                }
                catch (Exception ex)
                {
                    return Result.FromError("Erro ao apagar recurso: " + ex.Message);
                }
            }
        }

        private static List<Recurso> GetFilhos(int idRecurso)
        {
            try
            {
                // The CTE carries only a few columns. The outer SELECT re-reads the full
                // gr_Recurso rows by Id so that every Recurso property is filled.
                string sql = @" WITH RecursosFilhos AS ( SELECT Id, IdPai, Nome, IsRecurso, Desativado FROM gr_Recurso WHERE Id = @id
                    UNION ALL
                    SELECT filho.Id, filho.IdPai, filho.Nome, filho.IsRecurso, filho.Desativado
                    FROM gr_Recurso filho INNER JOIN RecursosFilhos pai ON filho.IdPai = pai.Id ) 
                    SELECT * FROM gr_Recurso WHERE Id IN (SELECT Id FROM RecursosFilhos)";

                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    return db.SqlList<Recurso>(sql, new { id = idRecurso });
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown with a message prefix and the original exception kept as
                // inner. The callers' catch blocks turn that into an error Result.
                throw new Exception("Erro ao obter recursos: " + ex.Message, ex);
            }
        }//end GetFilhos

        /// <summary>
        /// This is the mirror of GetFilhos. Each step joins the parent of a row already found, so
        /// the result is the node plus every ancestor up to the root.
        /// </summary>
        private static List<Recurso> GetPais(int idRecurso)
        {
            try
            {
                string sql = @" WITH RecursosPais  AS (SELECT Id, IdPai, Nome, IsRecurso, Desativado FROM gr_Recurso WHERE Id = @id
                    UNION ALL
                    SELECT pai.Id, pai.IdPai, pai.Nome, pai.IsRecurso, pai.Desativado FROM gr_Recurso pai 
                    INNER JOIN RecursosPais filho ON filho.IdPai = pai.Id)
                    SELECT * FROM gr_Recurso WHERE Id IN (SELECT Id FROM RecursosPais)";

                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    return db.SqlList<Recurso>(sql, new { id = idRecurso });
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao obter recursos: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Imports one resource per row of the first sheet, which must have a header row. Columns
        /// are read by position: 0 is the category path, 1 the name, 2 the inventory number, 3 to 6
        /// the location fields, 7 the authorization flag, 8 the note, and 9 onward are free
        /// properties named by their header. Each row is handled on its own: a bad row is logged
        /// and the loop moves on.
        /// </summary>
        public static Result<ResultadoImportacao> ImportarRecursos(System.IO.Stream stream, string user, string ip)
        {
            var resultado = new ResultadoImportacao();
            string userBD = GetUser(user, ip);

            DataTable table;
            try
            {
                // Any read failure, including a workbook with no sheets, is reported as one
                // generic error without details.
                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    var result = reader.AsDataSet(new ExcelDataSetConfiguration
                    {
                        ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = true }
                    });

                    table = result.Tables[0];

                    // With UseHeaderRow the first sheet row becomes the column names, so a sheet
                    // with only a header counts as empty.
                    if (table.Rows.Count == 0)
                    {
                        return Result<ResultadoImportacao>.FromError("Não existem dados para importar.");
                    }
                }
            }
            catch
            {
                return Result<ResultadoImportacao>.FromError("Erro ao ler o ficheiro Excel.");
            }

            // 1. PRÉ-CARREGAR OS RECURSOS EXISTENTES NA BD PARA MEMÓRIA (Uma única query)
            List<Recurso> todosRecursosAtivos;
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Only active rows are loaded. A deactivated category is never reused as a parent,
                // and a deactivated resource's inventory number does not count as taken.
                todosRecursosAtivos = db.Select<Recurso>(x => x.Desativado == false);
            }

            // Separar para estruturas mais fáceis de pesquisar em memória
            var recursosAtuais = todosRecursosAtivos.FindAll(x => !x.IsRecurso);
            // Resource rows stand for the inventory numbers already in use. Both lists grow as
            // rows are imported, so later rows see what earlier rows created.
            var numerosInventarioUtilizados = todosRecursosAtivos.FindAll(x => x.IsRecurso);

            resultado.TotalLinhas = table.Rows.Count;

            for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                DataRow row = table.Rows[rowIndex];
                int linhaExcel = rowIndex + 2; // Linha real do Excel (header é a 1)

                // Read before the try so the catch block can label its error with the resource
                // name.
                string recursoNome = row[1].ToString().Trim();

                try
                {
                    // One row can add several errors. For example, a blank category and a blank
                    // name add two entries and raise ComErro by 2, so ComErro counts errors rather
                    // than rows. Comparing against this count tells whether this row failed.
                    int errosAntes = resultado.Erros.Count;

                    string caminhoCompleto = row[0].ToString().Trim();
                    string numInventarioStr = row[2].ToString().Trim();
                    string local = row[3].ToString().Trim();
                    string edificio = row[4].ToString().Trim();
                    string piso = row[5].ToString().Trim();
                    string sala = row[6].ToString().Trim();
                    // Lowercased so that the "sim" test below ignores case.
                    string autorizacaoStr = row[7].ToString().Trim().ToLower();
                    string observacao = row[8].ToString().Trim();

                    int? numInventario = null;

                    // ==============================================================
                    // FASE 1: VALIDAÇÃO EM MEMÓRIA (Antes de qualquer INSERT)
                    // ==============================================================

                    // Validar obrigatórios
                    if (string.IsNullOrWhiteSpace(caminhoCompleto))
                    {
                        resultado.Erros.Add(new ErroImportacao { Linha = linhaExcel, Recurso = recursoNome, Motivo = "O campo 'Categoria' é obrigatório." });
                        resultado.ComErro++;
                    }

                    if (string.IsNullOrWhiteSpace(recursoNome))
                    {
                        resultado.Erros.Add(new ErroImportacao { Linha = linhaExcel, Recurso = recursoNome, Motivo = "O campo 'Recurso' é obrigatório." });
                        resultado.ComErro++;
                    }

                    // Validar se o Nº de Inventário já existe na lista carregada em memória
                    if (!string.IsNullOrWhiteSpace(numInventarioStr))
                    {
                        // After a failed parse numInvParsed is 0, and the assignment below still
                        // runs, but the error count check then skips the row.
                        if (!int.TryParse(numInventarioStr, out int numInvParsed))
                        {
                            resultado.Erros.Add(new ErroImportacao { Linha = linhaExcel, Recurso = recursoNome, Motivo = $"O valor '{numInventarioStr}' em 'Nº Inventário' não é um número inteiro válido." });
                            resultado.ComErro++;
                        }
                        else if (numerosInventarioUtilizados.Any(x => x.NumInventario == numInvParsed))
                        {
                            resultado.Erros.Add(new ErroImportacao { Linha = linhaExcel, Recurso = recursoNome, Motivo = $"Já existe um recurso com o nº de inventário '{numInventarioStr}'." });
                            resultado.ComErro++;
                        }

                        numInventario = numInvParsed;
                    }

                    // Se já encontrámos erros em formato ou duplicados, passa para a próxima linha sem tocar na BD
                    if (resultado.Erros.Count > errosAntes) continue;

                    // Any other value, blank included, means no authorization is required.
                    bool requerAutorizacao = autorizacaoStr == "sim";

                    // ==============================================================
                    // FASE 2: CRIAÇÃO DOS PAIS GERAR IDS (Auto-Increment)
                    // ==============================================================

                    // Usamos uma nova ligação apenas para inserir os Pais imediatamente 
                    // e recuperar o ID gerado pelo auto-increment
                    using (IDbConnection db = DBFactory.OpenDbConnection())
                    {
                        int? idPai = null;
                        // The path is split on '>'. Example: "Informática > Portáteis" first looks
                        // for "Informática" at the root (idPai null), then for "Portáteis" under
                        // it. Each step matches by name ignoring case, under the parent found in
                        // the step before.
                        string[] partesCaminho = caminhoCompleto.Split('>');

                        foreach (string parte in partesCaminho)
                        {
                            string nomeEtapa = parte.Trim();

                            // Procura o pai nos que já existiam + nos que acabámos de inserir nas outras linhas do loop atual
                            var pai = recursosAtuais.Find(r =>
                                r.Nome.Equals(nomeEtapa, StringComparison.OrdinalIgnoreCase) &&
                                r.IdPai == idPai);

                            // A missing step is inserted at once, so its new id can be the parent
                            // of the next step. It is also added to recursosAtuais, so later rows
                            // reuse it instead of creating it again.
                            if (pai == null)
                            {
                                Recurso novoPai = new Recurso()
                                {
                                    IdPai = idPai,
                                    Nome = nomeEtapa,
                                    IsRecurso = false,
                                    Desativado = false
                                };

                                // Faz o INSERT e preenche o objeto com o ID gerado
                                novoPai.Save(db, userBD);

                                // Guarda na lista de memória para as próximas linhas do loop não tentarem criar este pai de novo
                                recursosAtuais.Add(novoPai);

                                // Como o Save preencheu o novoPai.Id, usamo-lo imediatamente para o filho
                                idPai = novoPai.Id;
                            }
                            else
                            {
                                idPai = pai.Id;
                            }
                        }

                        // ==============================================================
                        // FASE 3: CRIAÇÃO DO FILHO (RECURSO)
                        // ==============================================================
                        Recurso novoRecurso = new Recurso()
                        {
                            IdPai = idPai,
                            Nome = recursoNome,
                            IsRecurso = true,
                            RequerAutorizacao = requerAutorizacao,
                            RequerDevolucao = false,
                            Desativado = false,
                            Observacao = observacao,
                            NumInventario = numInventario,
                            Local = local,
                            Edificio = edificio,
                            Piso = piso,
                            Sala = sala
                        };

                        // Saved on the same connection as the categories. Adding it to the
                        // in-memory list makes a later row with the same inventory number fail as
                        // a duplicate.
                        novoRecurso.Save(db, userBD);
                        numerosInventarioUtilizados.Add(novoRecurso);

                        List<PropriedadesRecurso> propriedadesCriadas = new List<PropriedadesRecurso>();

                        // Each extra column becomes a property named by its header. A cell whose
                        // header or value is blank is skipped.
                        for (int col = 9; col < table.Columns.Count; col++)
                        {
                            string nomeProp = table.Columns[col].ColumnName.Trim();
                            string valorProp = row[col].ToString().Trim();

                            if (!string.IsNullOrWhiteSpace(nomeProp) && !string.IsNullOrWhiteSpace(valorProp))
                            {
                                propriedadesCriadas.Add(new PropriedadesRecurso()
                                {
                                    IdRecurso = novoRecurso.Id,
                                    Nome = nomeProp,
                                    Valor = valorProp
                                });
                            }
                        }

                        if (propriedadesCriadas.Count > 0)
                        {
                            // All of this row's properties are written in one call.
                            db.InsertAll(propriedadesCriadas);
                        }
                    }

                    // Only rows that reached this point count as imported.
                    resultado.Importados++;
                }
                catch (Exception ex)
                {
                    // Any exception inside the row, for example from the database, is logged with
                    // its message, and the loop goes on to the next row.
                    resultado.Erros.Add(new ErroImportacao
                    {
                        Linha = linhaExcel,
                        Recurso = recursoNome,
                        Motivo = $"Erro inesperado: {ex.Message}"
                    });
                    resultado.ComErro++;
                }
            }

            // Once the file has been read the result is always Ok. The outcome of each row is
            // carried in the counts and errors of resultado.
            return Result<ResultadoImportacao>.FromOk(resultado);
        }

        /// <summary>
        /// Builds the audit string used in ModifiedBy and passed to every Save, from the user and
        /// ip.
        /// </summary>
        private static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }

        /// <summary>
        /// Returns the distinct property names across all resources. The SQL does the
        /// de-duplication, and the order is whatever the database returns.
        /// </summary>
        public static List<string> GetAllNames()
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                SqlExpressionVisitor<PropriedadesRecurso> sql = db.CreateExpression<PropriedadesRecurso>().SelectDistinct(x => x.Nome);
                return db.SqlList<string>(sql.ToSelectStatement());
            }
        }

        /// <summary>
        /// Each field is filtered for blanks, de-duplicated and sorted separately, so the four
        /// lists do not show which building holds which floor or room. They come from GetAll, so
        /// deactivated rows and categories contribute too.
        /// </summary>
        public static LocalizacoesDto GetLocalizacoes()
        {
            List<RecursoSimples> todosRecursos = GetAll();

            return new LocalizacoesDto()
            {
                Locais = todosRecursos.Where(x => !string.IsNullOrWhiteSpace(x.Local))
                       .Select(x => x.Local)
                       .Distinct()
                       .OrderBy(x => x)
                       .ToList(),
                Edificios = todosRecursos.Where(x => !string.IsNullOrWhiteSpace(x.Edificio))
                       .Select(x => x.Edificio)
                       .Distinct()
                       .OrderBy(x => x)
                       .ToList(),
                Pisos = todosRecursos.Where(x => !string.IsNullOrWhiteSpace(x.Piso))
                       .Select(x => x.Piso)
                       .Distinct()
                       .OrderBy(x => x)
                       .ToList(),
                Salas = todosRecursos.Where(x => !string.IsNullOrWhiteSpace(x.Sala))
                       .Select(x => x.Sala)
                       .Distinct()
                       .OrderBy(x => x)
                       .ToList()
            };
        }

        /// <summary>
        /// Builds an id-and-name list from the membership dictionary. A null or empty dictionary is
        /// an error, users with a blank name are dropped, and the rest are sorted by name.
        /// </summary>
        public static Result<List<AprovadorCategoriaSimples>> GetUtilizadores()
        {
            List<AprovadorCategoriaSimples> listaFinal = new List<AprovadorCategoriaSimples>();
            var usersDic = InovarServices.InovarMembership.GetAllUsersIdName();

            if (usersDic == null || !usersDic.Any())
            {
                return Result<List<AprovadorCategoriaSimples>>.FromError("Não foi possível carregar os utilizadores.");
            }

            foreach (var par in usersDic)
            {
                if (!string.IsNullOrWhiteSpace(par.Value))
                {
                    AprovadorCategoriaSimples item = new AprovadorCategoriaSimples();
                    item.Id = par.Key;
                    item.Nome = par.Value;
                    listaFinal.Add(item);
                }
            }

            return Result<List<AprovadorCategoriaSimples>>.FromOk(listaFinal.OrderBy(x => x.Nome).ToList());
        }
    }
}
