INSERT INTO portalclient VALUES ('1-CLA', 2);
INSERT INTO facility VALUES (1, NULL), (2, 1);
INSERT INTO location (loc_id, loc_code) VALUES (1, '1-CLA');
INSERT INTO racestatic VALUES (1, 'W'), (2, 'B');
INSERT INTO ethnicgroup VALUES (1, 'H'), (2, 'N');
INSERT INTO relationship VALUES (1, 'SELF'), (2, 'SPOUSE');
INSERT INTO billingtype VALUES (1, 'INS', 'Insurance'), (2, 'CASH', 'Self pay');
INSERT INTO medication VALUES (1, 'Aspirin'), (2, 'Warfarin');
INSERT INTO icd VALUES ('R51', 'Headache'), ('E11.9', 'Type 2 diabetes');
INSERT INTO microsource VALUES (1, '2R'), (2, 'LA');
INSERT INTO containerstatic VALUES (1, 'Lavender top', '', 0), (2, 'Gold top', '', 1);
INSERT INTO containersite VALUES (2, '2R', 'Right arm', 0), (2, 'LA', 'Left arm', 1);
INSERT INTO teststatic VALUES (1, 'CBC', 'Complete blood count', 'EDTA', 0, 1), (2, 'BMP', 'Basic metabolic panel', '', 0, 2),
    (3, 'LIP', 'Lipid panel', 'Fasting', 0, 2), (4, 'QC', 'Quality check', '', 1, 2);
INSERT INTO workstation (w_tsid, w_facility) VALUES (1, 2), (2, 1);
INSERT INTO xoets VALUES (1, 'CBC', 1, 0, 1), (1, 'BMP', 0, 1, 2), (1, 'LIP', 0, 0, 3);
INSERT INTO users (UID, ucode, ULname, UFname, ULogin, UPassword, facility) VALUES (1, 'TECH1', 'Tech', 'Tina', 'ttech', 'pw1', 2),
    (2, 'LABU', 'User', 'Lab', 'labu', 'pw2', 1);
INSERT INTO usertofacility VALUES (1, 2);
INSERT INTO physicians (doc_id, doc_code, doc_upin, doc_lname, doc_fname, doc_password, doc_facility) VALUES (1, 'DOC9', 'U900', 'Quinn', 'Mike', '', 1);
INSERT INTO insurance (ins_id, ins_name, ins_carriercode, ins_billtype) VALUES (1, 'Aloha Health', 'AH01', 1), (3, 'Hawaii Mutual', 'HM05', 1);
INSERT INTO xdataserver VALUES ('LORVOLIX-API', 'lorvolix.example', 5443);

-- MRN200: in xLab with visit V200 and sample ACC200 ordered LIP, which the portal no longer has.
INSERT INTO patient (pt_id, pt_mrn, pt_lname, pt_fname, pt_dob) VALUES (200, 'MRN200', 'Roe', 'Rick', '1975-05-06');
INSERT INTO visit (v_idx, v_id, v_ptid) VALUES (200, 'V200', 200);
INSERT INTO samples (s_id, s_accno, s_vid, s_status) VALUES (200, 'ACC200', 'V200', 'O');
INSERT INTO samplecontainer (cont_idx, cont_id, cont_sid, cont_csid) VALUES (200, 200, 200, 2);
INSERT INTO orders (o_id, o_sid, o_testid, o_status, o_containerid) VALUES (200, 200, 3, 'O', 200);

-- ACC300 has an order verified ("V") and one not; ACC301 has none verified.
INSERT INTO samples (s_id, s_accno, s_status) VALUES (300, 'ACC300', 'O'), (301, 'ACC301', 'O');
INSERT INTO orders (o_id, o_sid, o_testid, o_status) VALUES (300, 300, 1, 'V'), (301, 300, 2, 'O'), (302, 301, 1, 'O');
INSERT INTO results (r_id, r_sid, r_status) VALUES (300, 300, 'V'), (301, 300, 'O'), (302, 301, 'O');
INSERT INTO ooutlist (oo_oid) VALUES (300), (301), (302);
INSERT INTO soutlist (so_sid) VALUES (300), (301);

-- MRN400: visit V400 with samples ACC400 and ACC410, each with two containers (numbered 1 and 2
-- within the sample) and three orders, QC (not reported) among them; each sample's second
-- container has a cup, ACC410's with a result.
INSERT INTO patient (pt_id, pt_mrn, pt_lname, pt_fname, pt_dob) VALUES (400, 'MRN400', 'Poe', 'Pat', '1990-07-08');
INSERT INTO visit (v_idx, v_id, v_ptid) VALUES (400, 'V400', 400);
INSERT INTO samples (s_id, s_accno, s_vid, s_status) VALUES (400, 'ACC400', 'V400', 'O'), (410, 'ACC410', 'V400', 'O');
INSERT INTO samplecontainer (cont_idx, cont_id, cont_sid, cont_csid) VALUES (400, 1, 400, 1), (401, 2, 400, 2), (410, 1, 410, 1), (411, 2, 410, 2);
INSERT INTO tocollect (tc_contidx) VALUES (400), (401), (410), (411);
INSERT INTO orders (o_id, o_sid, o_testid, o_status, o_containerid) VALUES (400, 400, 1, 'O', 400), (401, 400, 2, 'O', 401),
    (402, 400, 4, 'O', 401), (410, 410, 1, 'O', 410), (411, 410, 2, 'O', 411), (412, 410, 4, 'O', 411);
INSERT INTO results (r_id, r_sid, r_status) VALUES (411, 410, 'O');
INSERT INTO cups (cup_id, cup_sid, cup_contidx, cup_status) VALUES (401, 400, 401, 'O'), (411, 410, 411, 'O');
INSERT INTO cuptests (ct_id, ct_cupid, ct_oid, ct_tsid, ct_status) VALUES (411, 411, 411, 2, 'O');
INSERT INTO cupresults (cr_id, cr_cupid, cr_ctest, cr_rid, cr_rstatus) VALUES (411, 411, 2, 411, 'O');

-- MRN500: the xLab side of a portal refresh.
INSERT INTO physicians (doc_id, doc_code, doc_upin, doc_lname, doc_fname, doc_password) VALUES (2, 'DOC1', 'U100', 'House', 'Greg', 'secret');
INSERT INTO patient (pt_id, pt_mrn, pt_lname, pt_fname, pt_dob, pt_race, pt_zip, pt_hphone, pt_cell, pt_primaryphysician)
VALUES (500, 'MRN500', 'Lee', 'Ann', '1985-09-10', 2, 'HI 96720', '(808) 555-1234', '555-1234', 2);
INSERT INTO visit (v_idx, v_id, v_ptid, v_billtype, v_height, v_room) VALUES (500, 'V500', 500, 2, 170.25, '7B');
INSERT INTO visitins (vins_vid, vins_pinsurance, vins_prelationship, vins_plname, vins_sinsurance) VALUES ('V500', 1, 2, 'Lee', 3);
INSERT INTO samples (s_id, s_accno, s_vid, s_status, s_dtordered, s_orderphysician, s_byordered, s_bycollected)
VALUES (500, 'ACC500', 'V500', 'O', '2026-12-04 07:30', 1, 2, 1);
INSERT INTO sampledrug (sd_sid, sd_mid, sd_hrs) VALUES (500, 2, 6);
INSERT INTO orders (o_id, o_sid, o_testid, o_status) VALUES (500, 500, 1, 'O'), (501, 500, 3, 'O'), (502, 500, 4, 'O');
INSERT INTO xordtoicd (x_oid, x_icd) VALUES (500, 'E11.9');

-- MRN600: in xLab with visit V600 and sample ACC600; the portal adds visit V601 with sample ACC601.
INSERT INTO patient (pt_id, pt_mrn, pt_lname, pt_fname, pt_dob) VALUES (600, 'MRN600', 'Kahale', 'Noe', '1992-03-04');
INSERT INTO visit (v_idx, v_id, v_ptid) VALUES (600, 'V600', 600);
INSERT INTO samples (s_id, s_accno, s_vid, s_status) VALUES (600, 'ACC600', 'V600', 'O');
