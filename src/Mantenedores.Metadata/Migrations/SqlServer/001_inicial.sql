-- Esquema inicial de los metadatos (SQL Server). Las fechas que los almacenes escriben como
-- texto ISO quedan en texto; las DateTimeOffset, en datetimeoffset. Un solo lote, sin GO.
CREATE TABLE mnt_connection (
    id nvarchar(100) NOT NULL PRIMARY KEY,
    name nvarchar(200) NOT NULL,
    engine nvarchar(50) NOT NULL,
    protected_connection_string nvarchar(max) NOT NULL,
    schemas nvarchar(max) NOT NULL,
    allow_samples int NOT NULL DEFAULT 0,
    created_at datetimeoffset NOT NULL,
    updated_at datetimeoffset NOT NULL
);

CREATE TABLE mnt_table_override (
    connection_id nvarchar(100) NOT NULL,
    schema_name nvarchar(128) NOT NULL,
    table_name nvarchar(128) NOT NULL,
    settings nvarchar(max) NOT NULL,
    updated_at datetimeoffset NOT NULL,
    updated_by nvarchar(256) NULL,
    PRIMARY KEY (connection_id, schema_name, table_name)
);

CREATE TABLE mnt_schema_snapshot (
    connection_id nvarchar(100) NOT NULL PRIMARY KEY,
    snapshot nvarchar(max) NOT NULL,
    taken_at datetimeoffset NOT NULL,
    taken_by nvarchar(256) NULL
);

CREATE TABLE mnt_profile (
    id nvarchar(100) NOT NULL PRIMARY KEY,
    name nvarchar(200) NOT NULL,
    settings nvarchar(max) NOT NULL,
    updated_at datetimeoffset NOT NULL,
    updated_by nvarchar(256) NULL
);

CREATE TABLE mnt_user (
    username nvarchar(256) NOT NULL PRIMARY KEY,
    display_name nvarchar(256) NULL,
    password_hash nvarchar(512) NOT NULL,
    active bit NOT NULL DEFAULT 1,
    updated_at datetimeoffset NOT NULL
);

CREATE TABLE mnt_audit (
    id bigint IDENTITY(1,1) PRIMARY KEY,
    at datetimeoffset NOT NULL,
    username nvarchar(256) NULL,
    connection_id nvarchar(100) NOT NULL,
    schema_name nvarchar(128) NOT NULL,
    table_name nvarchar(128) NOT NULL,
    operation nvarchar(50) NOT NULL,
    row_key nvarchar(400) NULL,
    old_values nvarchar(max) NULL,
    new_values nvarchar(max) NULL
);

CREATE TABLE mnt_access_token (
    id nvarchar(100) NOT NULL PRIMARY KEY,
    name nvarchar(200) NOT NULL,
    owner nvarchar(256) NOT NULL,
    roles nvarchar(max) NOT NULL,
    prefix nvarchar(50) NOT NULL,
    token_hash nvarchar(128) NOT NULL UNIQUE,
    created_at nvarchar(40) NOT NULL,
    expires_at nvarchar(40) NULL,
    last_used_at nvarchar(40) NULL
);

CREATE TABLE mnt_override_proposal (
    id nvarchar(100) NOT NULL PRIMARY KEY,
    connection_id nvarchar(100) NOT NULL,
    schema_name nvarchar(128) NOT NULL,
    table_name nvarchar(128) NOT NULL,
    settings nvarchar(max) NOT NULL,
    reason nvarchar(max) NULL,
    created_by nvarchar(256) NULL,
    created_at nvarchar(40) NOT NULL,
    status nvarchar(50) NOT NULL,
    resolved_by nvarchar(256) NULL,
    resolved_at nvarchar(40) NULL
);

CREATE TABLE mnt_dashboard (
    id nvarchar(100) NOT NULL PRIMARY KEY,
    name nvarchar(200) NOT NULL,
    owner nvarchar(256) NOT NULL,
    definition nvarchar(max) NOT NULL,
    created_at nvarchar(40) NOT NULL,
    updated_at nvarchar(40) NOT NULL
);

CREATE TABLE mnt_embed_app (
    id nvarchar(100) NOT NULL PRIMARY KEY,
    name nvarchar(200) NOT NULL,
    definition nvarchar(max) NOT NULL,
    created_at nvarchar(40) NOT NULL,
    updated_at nvarchar(40) NOT NULL
);

CREATE TABLE mnt_setting (
    name nvarchar(200) NOT NULL PRIMARY KEY,
    value nvarchar(max) NOT NULL,
    updated_at nvarchar(40) NOT NULL
);

CREATE TABLE mnt_change_stamp (
    scope nvarchar(200) NOT NULL PRIMARY KEY,
    version bigint NOT NULL,
    updated_at datetimeoffset NOT NULL
);

CREATE TABLE mnt_dataprotection_key (
    id bigint IDENTITY(1,1) PRIMARY KEY,
    friendly_name nvarchar(200) NOT NULL,
    xml nvarchar(max) NOT NULL
);
