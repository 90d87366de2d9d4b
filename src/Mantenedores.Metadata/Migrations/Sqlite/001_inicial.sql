-- Esquema inicial de los metadatos (SQLite). Las fechas se guardan como texto ISO.
CREATE TABLE mnt_connection (
    id TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL,
    engine TEXT NOT NULL,
    protected_connection_string TEXT NOT NULL,
    schemas TEXT NOT NULL,
    allow_samples INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE mnt_table_override (
    connection_id TEXT NOT NULL,
    schema_name TEXT NOT NULL,
    table_name TEXT NOT NULL,
    settings TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    updated_by TEXT NULL,
    PRIMARY KEY (connection_id, schema_name, table_name)
);

CREATE TABLE mnt_schema_snapshot (
    connection_id TEXT NOT NULL PRIMARY KEY,
    snapshot TEXT NOT NULL,
    taken_at TEXT NOT NULL,
    taken_by TEXT NULL
);

CREATE TABLE mnt_profile (
    id TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL,
    settings TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    updated_by TEXT NULL
);

CREATE TABLE mnt_user (
    username TEXT NOT NULL PRIMARY KEY,
    display_name TEXT NULL,
    password_hash TEXT NOT NULL,
    active INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL
);

CREATE TABLE mnt_audit (
    id INTEGER PRIMARY KEY,
    at TEXT NOT NULL,
    username TEXT NULL,
    connection_id TEXT NOT NULL,
    schema_name TEXT NOT NULL,
    table_name TEXT NOT NULL,
    operation TEXT NOT NULL,
    row_key TEXT NULL,
    old_values TEXT NULL,
    new_values TEXT NULL
);

CREATE TABLE mnt_access_token (
    id TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL,
    owner TEXT NOT NULL,
    roles TEXT NOT NULL,
    prefix TEXT NOT NULL,
    token_hash TEXT NOT NULL UNIQUE,
    created_at TEXT NOT NULL,
    expires_at TEXT NULL,
    last_used_at TEXT NULL
);

CREATE TABLE mnt_override_proposal (
    id TEXT NOT NULL PRIMARY KEY,
    connection_id TEXT NOT NULL,
    schema_name TEXT NOT NULL,
    table_name TEXT NOT NULL,
    settings TEXT NOT NULL,
    reason TEXT NULL,
    created_by TEXT NULL,
    created_at TEXT NOT NULL,
    status TEXT NOT NULL,
    resolved_by TEXT NULL,
    resolved_at TEXT NULL
);

CREATE TABLE mnt_dashboard (
    id TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL,
    owner TEXT NOT NULL,
    definition TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE mnt_embed_app (
    id TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL,
    definition TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE mnt_setting (
    name TEXT NOT NULL PRIMARY KEY,
    value TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE mnt_change_stamp (
    scope TEXT NOT NULL PRIMARY KEY,
    version INTEGER NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE mnt_dataprotection_key (
    id INTEGER PRIMARY KEY,
    friendly_name TEXT NOT NULL,
    xml TEXT NOT NULL
);
