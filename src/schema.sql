-- Schema of a new database; utills.Init runs it when the tables are missing.
CREATE TABLE tbl_settings (name TEXT PRIMARY KEY, value TEXT);

CREATE TABLE tbl_categories (category_id INTEGER PRIMARY KEY, category_name TEXT NOT NULL, parent_category INTEGER NOT NULL DEFAULT 0);
INSERT INTO tbl_categories (category_id, category_name, parent_category) VALUES (0, 'root', 0);

CREATE TABLE tbl_parts (part_id INTEGER PRIMARY KEY, part_name TEXT NOT NULL, description TEXT, category_id INTEGER NOT NULL DEFAULT 0);

CREATE TABLE tbl_bodies (body_id INTEGER PRIMARY KEY, description TEXT NOT NULL COLLATE NOCASE, description_long TEXT);
INSERT INTO tbl_bodies (body_id, description, description_long) VALUES (0, '', '');

CREATE TABLE tbl_part_bodies (pb_id INTEGER PRIMARY KEY, part_id INTEGER NOT NULL, body_id INTEGER NOT NULL);
CREATE TABLE tbl_part_body_codes (pb_id INTEGER NOT NULL, body_code TEXT NOT NULL);

CREATE TABLE tbl_values (value_id INTEGER PRIMARY KEY, value TEXT NOT NULL);
INSERT INTO tbl_values (value_id, value) VALUES (0, '');

CREATE TABLE tbl_warehouse (warehouse_id INTEGER PRIMARY KEY, warehouse_name TEXT NOT NULL);
INSERT INTO tbl_warehouse (warehouse_id, warehouse_name) VALUES (0, 'Default');

CREATE TABLE tbl_boxes (box_id INTEGER PRIMARY KEY, box_name TEXT NOT NULL, warehouse_id INTEGER NOT NULL DEFAULT 0);
INSERT INTO tbl_boxes (box_id, box_name, warehouse_id) VALUES (0, 'Default', 0);

CREATE TABLE tbl_stock (stock_id INTEGER PRIMARY KEY, box_id INTEGER NOT NULL, pb_id INTEGER NOT NULL, value_id INTEGER NOT NULL DEFAULT 0, count INTEGER NOT NULL DEFAULT 0);

CREATE TABLE tbl_docs (doc_id INTEGER PRIMARY KEY, part_id INTEGER NOT NULL, doc_type INTEGER NOT NULL, path TEXT NOT NULL, description TEXT, md5 TEXT);

-- A row per stock row, and a row with stock_id, box_id, value_id and count 0 for a part body
-- that has no stock. box_name is "warehouse\box".
CREATE VIEW v_stock_parts AS
SELECT s.stock_id, p.part_id, pb.pb_id, s.box_id, s.value_id, s.count, p.part_name, p.description,
       b.description AS body, '' AS body_code, p.category_id, c.category_name,
       w.warehouse_name || '\' || x.box_name AS box_name, v.value
FROM tbl_stock s
JOIN tbl_part_bodies pb ON pb.pb_id = s.pb_id
JOIN tbl_parts p ON p.part_id = pb.part_id
LEFT JOIN tbl_bodies b ON b.body_id = pb.body_id
LEFT JOIN tbl_categories c ON c.category_id = p.category_id
LEFT JOIN tbl_boxes x ON x.box_id = s.box_id
LEFT JOIN tbl_warehouse w ON w.warehouse_id = x.warehouse_id
LEFT JOIN tbl_values v ON v.value_id = s.value_id
UNION ALL
SELECT 0, p.part_id, pb.pb_id, 0, 0, 0, p.part_name, p.description,
       b.description, '', p.category_id, c.category_name, '', ''
FROM tbl_part_bodies pb
JOIN tbl_parts p ON p.part_id = pb.part_id
LEFT JOIN tbl_bodies b ON b.body_id = pb.body_id
LEFT JOIN tbl_categories c ON c.category_id = p.category_id
WHERE pb.pb_id NOT IN (SELECT pb_id FROM tbl_stock);

-- doc_type 0 is a stored file (path relative to the documents folder), 1 a link, 2 another link.
CREATE VIEW v_docs AS
SELECT d.doc_id, d.part_id, d.doc_type,
       CASE d.doc_type WHEN 0 THEN 'File' WHEN 1 THEN 'Link' ELSE 'Other link' END AS type_name,
       d.path, d.description
FROM tbl_docs d;
