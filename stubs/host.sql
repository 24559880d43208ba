-- Tables of the host stand-ins in stubs/: users with a role, holidays, stored files and sent messages.
CREATE TABLE Utilizador (
    Id INTEGER PRIMARY KEY,
    Nome TEXT NULL,
    Role TEXT NULL
);

CREATE TABLE Feriado (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    Data TEXT NOT NULL,
    Descricao TEXT NULL
);

CREATE TABLE Ficheiro (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT NULL,
    Conteudo BLOB NOT NULL
);

CREATE TABLE Mensagem (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDestinatario INTEGER NOT NULL,
    Assunto TEXT NULL,
    Texto TEXT NULL,
    Data TEXT NOT NULL
);
