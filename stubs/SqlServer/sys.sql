-- Catalog views of the SQL Server stand-in: the sys.* names the project queries, as plain views over
-- PostgreSQL's catalogs, user objects only. The stand-in runs this file in a database that has no sys schema.
-- Flags that are bit in SQL Server are int here, so that "is_ms_shipped = 0" works in PostgreSQL.
CREATE SCHEMA IF NOT EXISTS sys;

CREATE OR REPLACE VIEW sys.databases AS
SELECT d.datname::varchar(128) AS name, d.oid::int AS database_id
FROM pg_database d
WHERE d.datallowconn AND d.datname NOT IN ('template0', 'template1');

CREATE OR REPLACE VIEW sys.objects AS
SELECT c.oid::int AS object_id, c.relname::varchar(128) AS name,
       (CASE WHEN c.relkind IN ('r', 'p') THEN 'U' ELSE 'V' END)::char(2) AS type,
       c.relnamespace::int AS schema_id, 0 AS is_ms_shipped
FROM pg_class c
JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'v', 'm')
  AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast', 'sys')
  AND n.nspname NOT LIKE 'pg\_temp\_%' AND n.nspname NOT LIKE 'pg\_toast\_temp\_%';

CREATE OR REPLACE VIEW sys.tables AS
SELECT object_id, name, schema_id, type, is_ms_shipped
FROM sys.objects
WHERE type = 'U';

-- identity columns, and serial columns: those with a sequence that depends on them
CREATE OR REPLACE VIEW sys.identity_columns AS
SELECT a.attrelid::int AS object_id, a.attname::varchar(128) AS name,
       s.seqstart AS seed_value, s.seqincrement AS increment_value
FROM pg_attribute a
JOIN sys.objects o ON o.object_id = a.attrelid::int
JOIN pg_depend d ON d.classid = 'pg_class'::regclass AND d.refclassid = 'pg_class'::regclass
                AND d.refobjid = a.attrelid AND d.refobjsubid = a.attnum AND d.deptype IN ('a', 'i')
JOIN pg_sequence s ON s.seqrelid = d.objid
WHERE a.attnum > 0 AND NOT a.attisdropped;

CREATE OR REPLACE VIEW sys.columns AS
SELECT a.attrelid::int AS object_id, a.attname::varchar(128) AS name, a.attnum::int AS column_id,
       (NOT a.attnotnull)::int AS is_nullable,
       (EXISTS (SELECT FROM sys.identity_columns i WHERE i.object_id = a.attrelid::int AND i.name = a.attname))::int AS is_identity
FROM pg_attribute a
JOIN sys.objects o ON o.object_id = a.attrelid::int
WHERE a.attnum > 0 AND NOT a.attisdropped;

CREATE OR REPLACE VIEW sys.database_files AS
SELECT 1 AS file_id, current_database()::varchar(128) AS name, 0 AS type,
       (current_setting('data_directory') || '/base/' || d.oid)::varchar(260) AS physical_name
FROM pg_database d
WHERE d.datname = current_database()
UNION ALL
SELECT 2, (current_database() || '_log')::varchar(128), 1,
       (current_setting('data_directory') || '/pg_wal')::varchar(260);

GRANT USAGE ON SCHEMA sys TO PUBLIC;
GRANT SELECT ON ALL TABLES IN SCHEMA sys TO PUBLIC;
