-- Stands in for the plant's MES (SQL Server): the databases, tables and columns that BraviRio's SQL names,
-- for MariaDB, where each SQL Server database is a database of the same name. No rows.
CREATE DATABASE IF NOT EXISTS mes_auth CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS mes_main CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS mes_level2_iface CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS mes_auth.df_user (
    username VARCHAR(191) NOT NULL PRIMARY KEY,
    nickname VARCHAR(191),
    pwd VARCHAR(64),
    isactive INT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS mes_level2_iface.config_wks_attribute (
    wks_id VARCHAR(191) NOT NULL,
    parm_name VARCHAR(191) NOT NULL,
    parm_value_string VARCHAR(1000),
    parm_value_date DATETIME(3)
);

CREATE TABLE IF NOT EXISTS mes_level2_iface.config_elgrade_mapping (
    wks_id VARCHAR(191) NOT NULL,
    dir_name VARCHAR(191) NOT NULL,
    el_grade VARCHAR(191)
);

CREATE TABLE IF NOT EXISTS mes_level2_iface.iv (
    serial_nbr VARCHAR(191) NOT NULL,
    wks_id VARCHAR(191),
    power_grade DECIMAL(18, 2),
    wks_visit_date DATETIME(3),
    pmax DECIMAL(18, 4),
    voc DECIMAL(18, 4),
    isc DECIMAL(18, 4),
    vpm DECIMAL(18, 4),
    ipm DECIMAL(18, 4)
);

-- iv_hist: the columns of iv, numbered by aiid.
CREATE TABLE IF NOT EXISTS mes_level2_iface.iv_hist LIKE mes_level2_iface.iv;
ALTER TABLE mes_level2_iface.iv_hist ADD COLUMN IF NOT EXISTS aiid INT NOT NULL AUTO_INCREMENT PRIMARY KEY FIRST;

CREATE TABLE IF NOT EXISTS mes_level2_iface.el_hist (
    aiid INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    serial_nbr VARCHAR(191),
    wks_id VARCHAR(191),
    wks_visit_date DATETIME(3),
    el_grade VARCHAR(191),
    process_code VARCHAR(191),
    el_path VARCHAR(191),
    `operator` VARCHAR(191)
);

CREATE TABLE IF NOT EXISTS mes_main.assembly_status (
    serial_nbr VARCHAR(191) NOT NULL PRIMARY KEY,
    vid VARCHAR(191),
    pallet_nbr VARCHAR(191)
);

CREATE TABLE IF NOT EXISTS mes_main.trace_workstation_visit (
    serial_nbr VARCHAR(191) NOT NULL,
    wks_id VARCHAR(191),
    ProcessCode VARCHAR(191),
    wks_visit_date DATETIME(3)
);

CREATE TABLE IF NOT EXISTS mes_main.config_workstation (
    wks_id VARCHAR(191) NOT NULL,
    process_code VARCHAR(191)
);

-- L8DB signs in as mes, with the password that its placeholder decodes to through the program's own code (empty).
CREATE USER IF NOT EXISTS 'mes'@'localhost' IDENTIFIED BY '';
CREATE USER IF NOT EXISTS 'mes'@'%' IDENTIFIED BY '';
GRANT ALL PRIVILEGES ON mes_auth.* TO 'mes'@'localhost', 'mes'@'%';
GRANT ALL PRIVILEGES ON mes_main.* TO 'mes'@'localhost', 'mes'@'%';
GRANT ALL PRIVILEGES ON mes_level2_iface.* TO 'mes'@'localhost', 'mes'@'%';
FLUSH PRIVILEGES;
