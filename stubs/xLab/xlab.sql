-- Stand-in schema of the xLab LIS database: the tables and columns the project's SQL names,
-- plus the few that the xLab stand-in's models read and write.
CREATE TABLE racestatic (sr_idx INT AUTO_INCREMENT PRIMARY KEY, sr_code VARCHAR(20));
CREATE TABLE ethnicgroup (e_idx INT AUTO_INCREMENT PRIMARY KEY, e_code VARCHAR(20));
CREATE TABLE relationship (rel_id INT AUTO_INCREMENT PRIMARY KEY, rel_codecode VARCHAR(20));
CREATE TABLE billingtype (bt_id INT AUTO_INCREMENT PRIMARY KEY, bt_code VARCHAR(20), bt_description VARCHAR(100));
CREATE TABLE medication (pmed_idx INT AUTO_INCREMENT PRIMARY KEY, pmed_name VARCHAR(100));
CREATE TABLE icd (icd_code VARCHAR(20) PRIMARY KEY, icd_desc VARCHAR(200));
CREATE TABLE microsource (src_idx INT AUTO_INCREMENT PRIMARY KEY, src_code VARCHAR(20));
CREATE TABLE facility (f_id INT PRIMARY KEY, f_parent INT);
CREATE TABLE location (loc_id INT AUTO_INCREMENT PRIMARY KEY, loc_code VARCHAR(40));
CREATE TABLE portalclient (ClientId VARCHAR(40) PRIMARY KEY, facility INT);
CREATE TABLE xdataserver (xds_name VARCHAR(40) PRIMARY KEY, xds_ip VARCHAR(100), xds_port INT);

CREATE TABLE containerstatic (cs_id INT AUTO_INCREMENT PRIMARY KEY, cs_name VARCHAR(100), cs_notes VARCHAR(200),
    cs_requiresite TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE containersite (cs_id INT, code VARCHAR(20), `desc` VARCHAR(100), requirecmt TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE teststatic (ts_id INT AUTO_INCREMENT PRIMARY KEY, ts_code VARCHAR(20), ts_name VARCHAR(100), ts_note VARCHAR(200),
    ts_noreport TINYINT(1) NOT NULL DEFAULT 0, ts_primarycontainer INT);
CREATE TABLE workstation (w_id INT AUTO_INCREMENT PRIMARY KEY, w_tsid INT, w_facility INT);
CREATE TABLE xoets (xoe_facility INT, xoe_tscode VARCHAR(20), xoe_allowpriority TINYINT(1) NOT NULL DEFAULT 0,
    xoe_requires_approval TINYINT(1) NOT NULL DEFAULT 0, xoe_order INT);

CREATE TABLE users (UID INT AUTO_INCREMENT PRIMARY KEY, ucode VARCHAR(40), ULname VARCHAR(100), UFname VARCHAR(100),
    ULogin VARCHAR(100), UPassword VARCHAR(200), facility INT);
CREATE TABLE usertofacility (uf_uid INT, facility INT, UNIQUE (uf_uid, facility));
CREATE TABLE physicians (doc_id INT AUTO_INCREMENT PRIMARY KEY, doc_code VARCHAR(40), doc_upin VARCHAR(40), doc_lname VARCHAR(100),
    doc_fname VARCHAR(100), doc_middlename VARCHAR(100), doc_password VARCHAR(200), doc_facility INT);
CREATE TABLE phytoloc (doc_id INT, locId INT, UNIQUE (doc_id, locId));
CREATE TABLE insurance (ins_id INT AUTO_INCREMENT PRIMARY KEY, ins_name VARCHAR(100), ins_addr1 VARCHAR(100), ins_addr2 VARCHAR(100),
    ins_city VARCHAR(100), ins_state VARCHAR(20), ins_zip VARCHAR(20), ins_phone VARCHAR(20), ins_fax VARCHAR(20),
    ins_contact VARCHAR(100), ins_carriercode VARCHAR(40), ins_billtype INT);

CREATE TABLE patient (pt_id INT AUTO_INCREMENT PRIMARY KEY, pt_mrn VARCHAR(40), pt_ssn VARCHAR(20), pt_dob DATETIME, pt_sex VARCHAR(10),
    pt_maidenname VARCHAR(100), pt_lname VARCHAR(100), pt_fname VARCHAR(100), pt_mi VARCHAR(10), pt_race INT, pt_ethnicgroup INT,
    pt_addr1 VARCHAR(100), pt_addr2 VARCHAR(100), pt_city VARCHAR(100), pt_state VARCHAR(20), pt_zip VARCHAR(20), pt_country VARCHAR(40),
    pt_city2 VARCHAR(100), pt_hphone VARCHAR(20), pt_wphone VARCHAR(20), pt_cell VARCHAR(20), pt_email VARCHAR(100),
    pt_primaryphysician INT, pt_facility INT, pt_primarylocation INT);
CREATE TABLE visit (v_idx INT AUTO_INCREMENT PRIMARY KEY, v_id VARCHAR(40), v_ptid INT, v_heightunits VARCHAR(10), v_weightunits VARCHAR(10),
    v_dtadmit DATETIME, v_billtype INT, v_height DECIMAL(10,2), v_weight DECIMAL(10,2), v_room VARCHAR(20), v_ward VARCHAR(20));
CREATE TABLE visitins (vins_id INT AUTO_INCREMENT PRIMARY KEY, vins_vid VARCHAR(40),
    vins_glname VARCHAR(100), vins_gfname VARCHAR(100), vins_gmi VARCHAR(10), vins_gaddr1 VARCHAR(100), vins_gaddr2 VARCHAR(100),
    vins_gcity VARCHAR(100), vins_gcity2 VARCHAR(100), vins_gstate VARCHAR(20), vins_gzip VARCHAR(20), vins_grelationship INT,
    vins_workmanscomp TINYINT(1), vins_pinsurance INT, vins_pgroup VARCHAR(40), vins_pplancode VARCHAR(40), vins_ppolicy VARCHAR(40),
    vins_pfname VARCHAR(100), vins_plname VARCHAR(100), vins_pmi VARCHAR(10), vins_prelationship INT, vins_sinsurance INT,
    vins_sgroup VARCHAR(40), vins_splancode VARCHAR(40), vins_spolicy VARCHAR(40), vins_sfname VARCHAR(100), vins_slname VARCHAR(100),
    vins_smi VARCHAR(10), vins_srelationship INT);
CREATE TABLE samples (s_id INT AUTO_INCREMENT PRIMARY KEY, s_accno VARCHAR(40), s_vid VARCHAR(40), s_placersample VARCHAR(40),
    s_fillersample VARCHAR(40), s_fasting VARCHAR(10), s_status VARCHAR(10), s_dtcollected DATETIME, s_dtordered DATETIME,
    s_dtreceived DATETIME, s_orderlocation INT, s_orderphysician INT, s_byordered INT, s_bycollected INT,
    s_collected TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE samplecontainer (cont_idx INT AUTO_INCREMENT PRIMARY KEY, cont_id INT NOT NULL DEFAULT 0, cont_sid INT, cont_csid INT,
    cont_collected TINYINT(1) NOT NULL DEFAULT 0, cont_bycollected INT, cont_dtcollected DATETIME, cont_site INT, cont_comment VARCHAR(200));
CREATE TABLE tocollect (tc_id INT AUTO_INCREMENT PRIMARY KEY, tc_contidx INT);
CREATE TABLE orders (o_id INT AUTO_INCREMENT PRIMARY KEY, o_sid INT, o_testid INT, o_status VARCHAR(10), o_dtcollected DATETIME,
    o_collectedby INT, o_dtordered DATETIME, o_orderedby INT, o_priority VARCHAR(10), o_containerid INT,
    o_collected TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE xordtoicd (x_id INT AUTO_INCREMENT PRIMARY KEY, x_oid INT, x_icd VARCHAR(20),
    FOREIGN KEY (x_oid) REFERENCES orders (o_id) ON DELETE CASCADE);
CREATE TABLE ooutlist (oo_id INT AUTO_INCREMENT PRIMARY KEY, oo_oid INT);
CREATE TABLE soutlist (so_id INT AUTO_INCREMENT PRIMARY KEY, so_sid INT);
CREATE TABLE results (r_id INT AUTO_INCREMENT PRIMARY KEY, r_sid INT, r_status VARCHAR(10));
CREATE TABLE cups (cup_id INT AUTO_INCREMENT PRIMARY KEY, cup_sid INT, cup_contidx INT, cup_collected TINYINT(1) NOT NULL DEFAULT 0,
    cup_status VARCHAR(10), cup_dtcollected DATETIME);
CREATE TABLE cuptests (ct_id INT AUTO_INCREMENT PRIMARY KEY, ct_cupid INT, ct_oid INT, ct_tsid INT, ct_status VARCHAR(10));
CREATE TABLE cupresults (cr_id INT AUTO_INCREMENT PRIMARY KEY, cr_cupid INT, cr_ctest INT, cr_rid INT, cr_rstatus VARCHAR(10));
CREATE TABLE sampledrug (sd_id INT AUTO_INCREMENT PRIMARY KEY, sd_sid INT, sd_mid INT, sd_hrs INT);
CREATE TABLE samplepdf (`key` VARCHAR(40), `file` VARCHAR(200), `exclude` TINYINT(1) NOT NULL DEFAULT 0, UNIQUE (`key`, `file`));
CREATE TABLE requisition (accno VARCHAR(40) PRIMARY KEY, requisition MEDIUMBLOB);
CREATE TABLE ordercancel (cancel_id INT AUTO_INCREMENT PRIMARY KEY, cancel_timestamp DATETIME, cancel_by INT, cancel_reason VARCHAR(200),
    cancel_orderid INT, cancel_sid INT);
