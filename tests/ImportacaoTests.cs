/*
 * Tests the spreadsheet import of resources. Each test builds a minimal xlsx package in memory and
 * passes it to RecursosService.ImportarRecursos. It then checks the returned counts and per-row
 * errors, and reads back through GetAll and GetToEdit what the import left in the database. Every
 * generated sheet starts with the fixed header row, so data rows begin at sheet row 2, and the
 * error line numbers are checked against that. The database and users come from TestBase.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;
using Xunit;

namespace GestaoRecursos.Tests
{
    public class ImportacaoTests : TestBase
    {
        /// <summary>
        /// Written as row 1 of every sheet. Test rows fill cells in this column order. The first
        /// test shows that the last two names come back as property names, as in Cor=Preto. The
        /// second test's rows have only nine cells, so they stop before Cor.
        /// </summary>
        private static readonly string[] Cabecalho = { "Categoria", "Recurso", "Nº Inventário", "Local", "Edifício", "Piso", "Sala", "Autorização", "Observação", "Cor", "Marca" };

        /// <summary>A one-sheet xlsx with inline strings, the first row being the header.</summary>
        private static MemoryStream Xlsx(params string[][] linhas)
        {
            // Cells use inline strings, so the package needs no shared-strings part. The sheet XML
            // is built as plain text.
            var folha = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            int numero = 0;
            // The header is prepended, so numero is 1 for it and data row k becomes sheet row k+1.
            // These are the numbers the second test expects in Erros.Linha.
            foreach (var linha in new[] { Cabecalho }.Concat(linhas))
            {
                numero++;
                folha.Append("<row>");
                for (int i = 0; i < linha.Length; i++)
                {
                    // The column letter is 'A' plus the index, which covers the eleven header
                    // columns as A to K. Escape turns characters such as the '>' in "Informática >
                    // Portáteis" into entities, so the path survives inside the XML.
                    folha.Append($"<c r=\"{(char)('A' + i)}{numero}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(linha[i])}</t></is></c>");
                }
                folha.Append("</row>");
            }
            folha.Append("</sheetData></worksheet>");

            var stream = new MemoryStream();
            // leaveOpen is true so that disposing the archive writes the zip directory without
            // closing the MemoryStream that is returned.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                // Each part is written and its writer disposed before the next CreateEntry,
                // because a zip in Create mode allows only one entry stream open at a time.
                // StreamWriter's default UTF-8 keeps the accented text readable as XML.
                void Parte(string nome, string xml)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(nome).Open()))
                    {
                        writer.Write(xml);
                    }
                }
                const string rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // The content types and the two relationship parts chain the package root to
                // xl/workbook.xml, then through rId1 to worksheets/sheet1.xml. The sheet's r:id
                // must match that rId1.
                Parte("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Parte("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rels}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Parte("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{rels}\"><sheets><sheet name=\"Recursos\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Parte("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rels}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Parte("xl/worksheets/sheet1.xml", folha.ToString());
            }
            // Rewound so the importer reads the zip from its first byte.
            stream.Position = 0;
            return stream;
        }

        private static ResultadoImportacao Importar(params string[][] linhas)
        {
            // Unwraps the result's value; the third test shows that an unreadable file reports
            // through Message instead.
            return RecursosService.ImportarRecursos(Xlsx(linhas), "admin", "::1").Value;
        }

        [Fact]
        public void ImportarRecursos_CriaCategoriasDoCaminhoReutilizaAsExistentesEGuardaAsPropriedades()
        {
            // Created beforehand so the import must reuse it rather than add a second
            // "Informática".
            int informatica = Categoria("Informática");

            // The second row writes the path in lower case, gives "não" for authorization, and
            // leaves Nº Inventário, location and Cor/Marca partly empty.
            var resultado = Importar(
                new[] { "Informática > Portáteis", "PC1", "100", "Sede", "B", "1", "12", "Sim", "Novo", "Preto", "" },
                new[] { "informática > portáteis", "PC2", "", "", "", "", "", "não", "", "Cinza", "HP" });

            Assert.Equal((2, 2, 0), (resultado.TotalLinhas, resultado.Importados, resultado.ComErro));
            var todos = RecursosService.GetAll();
            var portateis = todos.Single(x => x.Nome == "Portáteis");
            Assert.Equal(informatica, portateis.IdPai);
            // Only one "Informática" exists, so the lower-case path matched the existing category
            // and no duplicate was created.
            Assert.Single(todos, x => x.Nome == "Informática");
            var pc1 = todos.Single(x => x.Nome == "PC1");
            // "100" is parsed into the numeric inventory number, while Sala keeps "12" as text.
            Assert.Equal((portateis.Id, true, 100, "Sede", "12"), (pc1.IdPai.Value, pc1.Autorizacao, pc1.NumInventario.Value, pc1.Local, pc1.Sala));
            Assert.False(todos.Single(x => x.Nome == "PC2").Autorizacao);
            // Marca was empty for PC1, so only Cor became a property; the empty cell yields none.
            Assert.Equal(new[] { "Cor=Preto" }, RecursosService.GetToEdit(pc1.Id, 0).Value.Propriedades.Select(x => x.Nome + "=" + x.Valor));
            Assert.Equal(new[] { "Cor=Cinza", "Marca=HP" }, RecursosService.GetToEdit(todos.Single(x => x.Nome == "PC2").Id, 0).Value.Propriedades.Select(x => x.Nome + "=" + x.Valor));
        }

        [Fact]
        public void ImportarRecursos_ErrosPorLinhaComONumeroDaLinhaDaFolha()
        {
            // Takes inventory number 50 before the import, so the row that asks for 50 collides
            // with it.
            RecursosService.Save(new RecursoToEdit { Nome = "Projetor", IsRecurso = true, NumInventario = 50 }, "admin", "::1");

            // These rows land on sheet rows 2 to 7. Row 2 lacks a category and row 3 lacks a name.
            // Row 4 has a non-numeric number and row 5 repeats 50. Row 6 imports PC7, and row 7
            // repeats the 51 that PC7 has just taken.
            var resultado = Importar(
                new[] { "", "PC3", "", "", "", "", "", "", "" },
                new[] { "Informática", "", "", "", "", "", "", "", "" },
                new[] { "Informática", "PC5", "abc", "", "", "", "", "", "" },
                new[] { "Informática", "PC6", "50", "", "", "", "", "", "" },
                new[] { "Informática", "PC7", "51", "", "", "", "", "", "" },
                new[] { "Informática", "PC8", "51", "", "", "", "", "", "" });

            Assert.Equal((6, 1, 5), (resultado.TotalLinhas, resultado.Importados, resultado.ComErro));
            Assert.Equal(new[] { 2, 3, 4, 5, 7 }, resultado.Erros.Select(x => x.Linha));
            Assert.Contains("'Categoria' é obrigatório", resultado.Erros[0].Motivo);
            Assert.Contains("'Recurso' é obrigatório", resultado.Erros[1].Motivo);
            Assert.Contains("'abc'", resultado.Erros[2].Motivo);
            Assert.Equal("PC6", resultado.Erros[3].Recurso);
            Assert.Contains("Já existe um recurso com o nº de inventário '50'", resultado.Erros[3].Motivo);
            // Only PC7 was added, under a single Informática category, and PC8 is absent.
            Assert.Equal(new[] { "Projetor", "Informática", "PC7" }, RecursosService.GetAll().Select(x => x.Nome));
        }

        [Fact]
        public void ImportarRecursos_FicheiroIlegivel()
        {
            // Bytes that are not a zip package.
            var resultado = RecursosService.ImportarRecursos(new MemoryStream(Encoding.UTF8.GetBytes("não é excel")), "admin", "::1");
            // The failure comes back as a result message rather than an exception.
            Assert.Equal("Erro ao ler o ficheiro Excel.", resultado.Message);
        }
    }
}
