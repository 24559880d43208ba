// Stand-in for the host's in-app messages (InovarServices.GLOBAL_.Mensagens.MensagensService): each message
// is recorded as one row of the Mensagem table per recipient.
using System;
using System.Collections.Generic;
using Dapper;
using InovarDal.IdentDataConnection;

namespace InovarServices.GLOBAL_.Mensagens
{
    public class MensagensService
    {
        public void EnviaMensagemByInovar(List<int> destinatarios, string assunto, string mensagem,
            Dictionary<string, string> parametros, string remetente, object anexos)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                foreach (int id in destinatarios)
                {
                    db.Execute("INSERT INTO Mensagem (IdDestinatario, Assunto, Texto, Data) VALUES (@id, @assunto, @mensagem, @data)",
                        new { id, assunto, mensagem, data = DateTime.Now });
                }
            }
        }
    }
}
