-- Stand-in for the Oracle planning database on PostgreSQL: the tables and the dictionary view that
-- CopyFactData reads, and the export packages as functions. Loadable twice.
CREATE TABLE IF NOT EXISTS pf_md_dimlevel (dim_name text, level_name text, cur_time_memb_key bigint);
CREATE TABLE IF NOT EXISTS pf_dm_time_week (memb_key bigint, memb_name text);
CREATE TABLE IF NOT EXISTS pf_md_au_ftfdsrc (dsrc_name text, dsrc_table_name text, writeback_enabled_f char(1));
CREATE TABLE IF NOT EXISTS pf_sys_dutransdate (dsrc_name text, high_trans_id bigint);

-- The current schema's columns, named in upper case as Oracle's dictionary names them.
CREATE OR REPLACE VIEW user_tab_columns AS
   SELECT upper(table_name) AS table_name, upper(column_name) AS column_name
   FROM information_schema.columns WHERE table_schema = current_schema();

CREATE SCHEMA IF NOT EXISTS pkbfdataexport;
CREATE SCHEMA IF NOT EXISTS pkbfoundationlibrary;
CREATE SEQUENCE IF NOT EXISTS pkbfdataexport.view_number;

-- The SELECT that an export definition describes:
--    <Export table="fact table" week="week column" member="week name" increment="n">
--       <Column>column to export</Column> ...
--    </Export>
-- It reads the week whose memb_key is the member's plus the increment; without a member, every week.
-- The week name goes in quoted (%L), not bound, because a view's text can take no parameters.
CREATE OR REPLACE FUNCTION pkbfdataexport.exportselect(xmldefns text) RETURNS text LANGUAGE plpgsql AS $$
DECLARE
   definition xml := xmldefns::xml;
   member text := (xpath('/Export/@member', definition))[1];
   week text;
   stmt text;
BEGIN
   SELECT 'SELECT ' || string_agg(quote_ident(name::text), ', ') INTO stmt
      FROM unnest(xpath('/Export/Column/text()', definition)) AS name;
   stmt := stmt || ' FROM ' || quote_ident((xpath('/Export/@table', definition))[1]::text);
   IF member IS NOT NULL THEN
      EXECUTE 'SELECT w.memb_name FROM pf_dm_time_week w, pf_dm_time_week m WHERE m.memb_name = $1 AND w.memb_key = m.memb_key + $2'
         INTO week USING member, (xpath('/Export/@increment', definition))[1]::text::bigint;
      stmt := stmt || format(' WHERE %I = %L', (xpath('/Export/@week', definition))[1]::text, week);
   END IF;
   RETURN stmt;
END $$;

CREATE OR REPLACE FUNCTION pkbfdataexport.exportusingxml(xmldefns text, OUT sql_stmt text, OUT results_cursor refcursor)
LANGUAGE plpgsql AS $$
BEGIN
   sql_stmt := pkbfdataexport.exportselect(xmldefns);
   OPEN results_cursor FOR EXECUTE sql_stmt;
END $$;

CREATE OR REPLACE FUNCTION pkbfdataexport.createexportview(xmldefns text, OUT viewname text) LANGUAGE plpgsql AS $$
BEGIN
   viewname := 'fde_view_' || nextval('pkbfdataexport.view_number');
   EXECUTE format('CREATE VIEW %I AS %s', viewname, pkbfdataexport.exportselect(xmldefns));
END $$;

CREATE OR REPLACE FUNCTION pkbfdataexport.dropexportview(viewname text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
   EXECUTE format('DROP VIEW %I', viewname);
END $$;

-- Inserts the rows of sourcetablename into the input source's table, the columns matched by name.
CREATE OR REPLACE FUNCTION pkbfoundationlibrary.writetoplanninginputsource(inputsourcename text, sourcetablename text)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE
   target text := (SELECT lower(dsrc_table_name) FROM pf_md_au_ftfdsrc WHERE dsrc_name = inputsourcename);
   columns text;
BEGIN
   SELECT string_agg(quote_ident(t.column_name), ', ') INTO columns
      FROM information_schema.columns t JOIN information_schema.columns s USING (table_schema, column_name)
      WHERE t.table_schema = current_schema() AND t.table_name = target AND s.table_name = sourcetablename;
   EXECUTE format('INSERT INTO %I (%s) SELECT %s FROM %I', target, columns, columns, sourcetablename);
END $$;
