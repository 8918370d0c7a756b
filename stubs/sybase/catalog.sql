-- Stand-in: o catálogo SYS de um servidor Sybase SQL Anywhere (SYS.SYSTABLE, SYS.SYSCOLUMN, …).
-- Views sobre pg_catalog com os nomes e colunas do SQL Anywhere, só as que o worker
-- (AlviFen.Worker/OdbcSession.cs) consulta. Cada schema do PostgreSQL faz o papel de
-- um usuário dono (user_name em maiúsculas: o schema dba aparece como DBA).
DROP SCHEMA IF EXISTS sys CASCADE;
CREATE SCHEMA sys;

-- Usuários (donos de objetos). SYSUSERPERMS, não SYSUSERPERM: esta traz a senha e só o DBA a lê.
CREATE VIEW sys.sysuserperms AS
SELECT n.oid::int AS user_id, upper(n.nspname)::varchar(128) AS user_name
FROM pg_namespace n
WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname NOT IN ('information_schema', 'sys');

-- Tabelas e views: table_type 'BASE' / 'VIEW'; view_def traz o CREATE VIEW.
CREATE VIEW sys.systable AS
SELECT c.oid::int AS table_id, c.relname::varchar(128) AS table_name, c.relnamespace::int AS creator,
       (CASE WHEN c.relkind = 'v' THEN 'VIEW' ELSE 'BASE' END)::varchar(10) AS table_type,
       CASE WHEN c.relkind = 'v'
            THEN 'create view ' || upper(n.nspname) || '.' || c.relname || E' as\n' || pg_get_viewdef(c.oid, true) END AS view_def
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'v') AND n.oid::int IN (SELECT user_id FROM sys.sysuserperms);

-- Tipos, com os nomes de domínio do SQL Anywhere.
CREATE VIEW sys.sysdomain AS
SELECT t.oid::int AS domain_id,
       (CASE t.typname WHEN 'int2' THEN 'smallint' WHEN 'int4' THEN 'integer' WHEN 'int8' THEN 'bigint'
            WHEN 'bpchar' THEN 'char' WHEN 'varchar' THEN 'varchar' WHEN 'text' THEN 'long varchar'
            WHEN 'float4' THEN 'float' WHEN 'float8' THEN 'double' WHEN 'bool' THEN 'bit'
            WHEN 'bytea' THEN 'long binary' ELSE t.typname END)::varchar(128) AS domain_name
FROM pg_type t;

-- Colunas: width = tamanho (char) ou precisão (numeric); nulls e pkey em 'Y'/'N'.
CREATE VIEW sys.syscolumn AS
SELECT a.attrelid::int AS table_id, a.attnum::int AS column_id, a.attname::varchar(128) AS column_name,
       a.atttypid::int AS domain_id,
       CASE WHEN a.atttypid IN ('varchar'::regtype, 'bpchar'::regtype) AND a.atttypmod > 4 THEN a.atttypmod - 4
            WHEN a.atttypid = 'numeric'::regtype AND a.atttypmod > 4 THEN ((a.atttypmod - 4) >> 16) & 65535
            ELSE greatest(a.attlen, 0) END AS width,
       CASE WHEN a.atttypid = 'numeric'::regtype AND a.atttypmod > 4 THEN (a.atttypmod - 4) & 65535 ELSE 0 END AS scale,
       (CASE WHEN a.attnotnull THEN 'N' ELSE 'Y' END)::char(1) AS nulls,
       (CASE WHEN EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conrelid = a.attrelid AND k.contype = 'p' AND a.attnum = ANY (k.conkey))
             THEN 'Y' ELSE 'N' END)::char(1) AS pkey
FROM pg_attribute a
WHERE a.attnum > 0 AND NOT a.attisdropped AND a.attrelid::int IN (SELECT table_id FROM sys.systable);

-- Chaves estrangeiras e suas colunas.
CREATE VIEW sys.sysforeignkey AS
SELECT k.conrelid::int AS foreign_table_id, k.oid::int AS foreign_key_id, k.confrelid::int AS primary_table_id,
       k.conname::varchar(128) AS role
FROM pg_constraint k
WHERE k.contype = 'f' AND k.conrelid::int IN (SELECT table_id FROM sys.systable);

CREATE VIEW sys.sysfkcol AS
SELECT k.conrelid::int AS foreign_table_id, k.oid::int AS foreign_key_id,
       c.fk::int AS foreign_column_id, c.pk::int AS primary_column_id
FROM pg_constraint k, unnest(k.conkey, k.confkey) AS c(fk, pk)
WHERE k.contype = 'f' AND k.conrelid::int IN (SELECT table_id FROM sys.systable);

-- Índices (como no SQL Anywhere, a chave primária não aparece aqui).
CREATE VIEW sys.sysindex AS
SELECT i.indrelid::int AS table_id, i.indexrelid::int AS index_id, c.relname::varchar(128) AS index_name,
       (CASE WHEN i.indisunique THEN 'Y' ELSE 'N' END)::char(1) AS "unique"
FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid
WHERE NOT i.indisprimary AND i.indrelid::int IN (SELECT table_id FROM sys.systable);

CREATE VIEW sys.sysixcol AS
SELECT i.indrelid::int AS table_id, i.indexrelid::int AS index_id, k.seq::int - 1 AS sequence, k.col::int AS column_id
FROM pg_index i, unnest(i.indkey::int2[]) WITH ORDINALITY AS k(col, seq)
WHERE NOT i.indisprimary AND k.col > 0 AND i.indrelid::int IN (SELECT table_id FROM sys.systable);

-- Procedures e funções na mesma tabela; o proc_defn das funções começa com CREATE FUNCTION.
-- As funções de trigger do PostgreSQL ficam de fora (no SQL Anywhere o corpo está no trigger).
CREATE VIEW sys.sysprocedure AS
SELECT p.oid::int AS proc_id, p.pronamespace::int AS creator, p.proname::varchar(128) AS proc_name,
       regexp_replace(pg_get_functiondef(p.oid), '^CREATE OR REPLACE ', 'CREATE ') AS proc_defn
FROM pg_proc p
WHERE p.prokind IN ('f', 'p') AND p.prorettype <> 'trigger'::regtype
  AND p.pronamespace::int IN (SELECT user_id FROM sys.sysuserperms);

-- Triggers: trigger_defn com a declaração e o corpo.
CREATE VIEW sys.systrigger AS
SELECT t.oid::int AS trigger_id, t.tgrelid::int AS table_id, t.tgname::varchar(128) AS trigger_name,
       pg_get_triggerdef(t.oid, true) || E'\n' || pg_get_functiondef(t.tgfoid) AS trigger_defn
FROM pg_trigger t
WHERE NOT t.tgisinternal AND t.tgrelid::int IN (SELECT table_id FROM sys.systable);

GRANT USAGE ON SCHEMA sys TO PUBLIC;
GRANT SELECT ON ALL TABLES IN SCHEMA sys TO PUBLIC;
