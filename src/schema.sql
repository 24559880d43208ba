-- SQLite schema of the resource-management module's tables.
CREATE TABLE gr_Recurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdPai INTEGER NULL,
    Nome TEXT NULL,
    IsRecurso INTEGER NOT NULL DEFAULT 0,
    Desativado INTEGER NOT NULL DEFAULT 0,
    RequerAutorizacao INTEGER NOT NULL DEFAULT 0,
    RequerDevolucao INTEGER NOT NULL DEFAULT 0,
    NumInventario INTEGER NULL,
    Local TEXT NULL,
    Edificio TEXT NULL,
    Piso TEXT NULL,
    Sala TEXT NULL,
    Observacao TEXT NULL,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_PropriedadesRecurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdRecurso INTEGER NOT NULL,
    Nome TEXT NULL,
    Valor TEXT NULL,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_Requisicao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    IdUtilizador INTEGER NOT NULL,
    Inicio TEXT NOT NULL,
    Fim TEXT NOT NULL,
    Observacao TEXT NULL,
    RequerAutorizacao INTEGER NOT NULL DEFAULT 0,
    RequerDevolucao INTEGER NOT NULL DEFAULT 0,
    Cancelada INTEGER NOT NULL DEFAULT 0,
    IdFinalidade INTEGER NULL,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_RequisicaoRecurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdRequisicao INTEGER NOT NULL,
    IdRecurso INTEGER NOT NULL,
    Quantidade INTEGER NOT NULL DEFAULT 1,
    IdAprovacao INTEGER NULL,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_RequisicaoAprovacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Aprovada INTEGER NOT NULL DEFAULT 0,
    Data TEXT NOT NULL,
    Motivo TEXT NULL,
    IdUtilizador INTEGER NOT NULL,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_GestaoRecursosAprovador (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdCategoria INTEGER NOT NULL,
    IdUtilizador INTEGER NOT NULL,
    Ativo INTEGER NOT NULL DEFAULT 1,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_GestaoRecursosFinalidade (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Descricao TEXT NULL,
    Ativa INTEGER NOT NULL DEFAULT 1,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);

CREATE TABLE gr_GestaoRecursosConfiguracoes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ObsObrigatoria INTEGER NOT NULL DEFAULT 0,
    IdFicheiroRegulamento INTEGER NULL,
    NomeFicheiroRegulamento TEXT NULL,
    CreatedBy TEXT NULL, CreatedOn TEXT NULL, ModifiedBy TEXT NULL, ModifiedOn TEXT NULL
);
