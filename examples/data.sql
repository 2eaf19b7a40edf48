-- Example planning data: three weeks of sales for two items, the current week (2026-W50), the
-- staging table ST_SALES and the writeback-enabled input source SALES_PLAN with its table.
-- Loading it again sets it all back.
DROP TABLE IF EXISTS fact_sales, st_sales, sales_plan;
CREATE TABLE fact_sales (item text, week text, sales numeric);
INSERT INTO fact_sales VALUES
   ('A100', '2026-W49', 12), ('B200', '2026-W49', 7.5),
   ('A100', '2026-W50', 14), ('B200', '2026-W50', NULL),
   ('A100', '2026-W51', 9), ('B200', '2026-W51', 11);
CREATE TABLE st_sales (item_key text, item_name text, week text, sales numeric, trans_id bigint);
CREATE TABLE sales_plan (item text, week text, sales numeric);

DELETE FROM pf_dm_time_week;
INSERT INTO pf_dm_time_week VALUES (49, '2026-W49'), (50, '2026-W50'), (51, '2026-W51');
DELETE FROM pf_md_dimlevel;
INSERT INTO pf_md_dimlevel VALUES ('CALENDAR', 'WEEK', 50);
DELETE FROM pf_md_au_ftfdsrc;
INSERT INTO pf_md_au_ftfdsrc VALUES ('SALES_PLAN_SRC', 'SALES_PLAN', 'Y');
DELETE FROM pf_sys_dutransdate;
