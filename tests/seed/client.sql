INSERT INTO `user` (user_id, enabled, user_code, user_fname, user_lname, full_name, username, password, action_name, permissions)
VALUES (1, 1, 'TECH1', 'Tina', 'Tech', 'Tina Tech', 'ttech', 'x', '/portal/inbox', 3),
    (2, 1, 'NURSE1', 'Nate', 'Nurse', 'Nate Nurse', 'nnurse', 'x', '/portal/inbox', 3);
INSERT INTO physician VALUES (1, 'DOC1', 'U100', 'House', 'Greg', 'M', 1), (2, 'QM9', 'U900', 'Quinn', 'Mike', '', 1);
INSERT INTO race VALUES (1, 'W'), (2, 'B');
INSERT INTO ethnicgroup VALUES (1, 'H');
INSERT INTO relationship VALUES (1, 'SELF'), (2, 'SPOUSE');
INSERT INTO billingtype VALUES (1, 'INS', 'Insurance');
INSERT INTO insurance (Idx, Name, City, Zip, CarrierCode) VALUES (1, 'Aloha Health', 'Hilo', '96720', 'AH01'), (2, 'Pacific Care', 'Kona', '96740', 'PC02');
INSERT INTO medications VALUES (1, 'Aspirin');
INSERT INTO systests (ts_id, ts_name, ts_code) VALUES (1, 'Complete blood count', 'CBC'), (2, 'Basic metabolic panel', 'BMP');
INSERT INTO icd VALUES (1, 'R51', 'Headache');

-- MRN100: only in the portal; two orders, CBC with an ICD.
INSERT INTO patient (patient_id, Patient_mrn, Patient_dob, Patient_sex, Patient_lname, Patient_fname, Patient_race, primary_physician)
VALUES (1, 'MRN100', '1980-02-03', 'F', 'Doe', 'Jane', 'W', 1);
INSERT INTO visit (Idx, Visitid, Patientid, Patient_mrn, BillingCode, Height, Room) VALUES (1, 'V100', 1, 'MRN100', 1, '65.5', '12');
INSERT INTO visitinsurance (idx, visit, plastname, pinsid, prelationship) VALUES (1, 1, 'Doe', 1, 'SELF');
INSERT INTO sample (sid, Sample_id, Dtordered, Ordering_provider, Orderedby, Collectedby, Patient_id, Visit_id)
VALUES (1, 'ACC100', '2026-12-01 08:00', 1, 2, 1, 1, 1);
INSERT INTO sample_meds VALUES (1, 1, 1, 12);
INSERT INTO orders (order_id, sample_sid, test, status, priority, requested_timestamp, requestor_identifier)
VALUES (1, 1, 1, 'O', 'R', '2026-12-01 08:00', 2), (2, 1, 2, 'O', 'S', '2026-12-01 08:00', 2);
INSERT INTO order_icd VALUES (1, 1, 1, 1);

-- MRN200: the portal's sample ACC200 now holds CBC only.
INSERT INTO patient (patient_id, Patient_mrn, Patient_dob, Patient_sex, Patient_lname, Patient_fname) VALUES (2, 'MRN200', '1975-05-06', 'M', 'Roe', 'Rick');
INSERT INTO visit (Idx, Visitid, Patientid, Patient_mrn) VALUES (2, 'V200', 2, 'MRN200');
INSERT INTO sample (sid, Sample_id, Dtordered, Ordering_provider, Patient_id, Visit_id) VALUES (2, 'ACC200', '2026-12-02 09:00', 1, 2, 2);
INSERT INTO orders (order_id, sample_sid, test, status) VALUES (3, 2, 1, 'O');

-- MRN500: in the portal with visit V500 and sample ACC500 holding BMP only.
INSERT INTO patient (patient_id, Patient_mrn, Patient_dob, Patient_lname, Patient_fname) VALUES (5, 'MRN500', '1985-09-10', 'Lee', 'Ann');
INSERT INTO visit (Idx, Visitid, Patientid, Patient_mrn) VALUES (5, 'V500', 5, 'MRN500'), (6, 'V501', 5, 'MRN500');
INSERT INTO visitinsurance (idx, visit, plastname, pinsid) VALUES (5, 5, 'Lee', 1), (6, 6, 'Lee', 2);
INSERT INTO sample (sid, Sample_id, Dtordered, Patient_id, Visit_id) VALUES (5, 'ACC500', '2026-12-04 07:30', 5, 5);
INSERT INTO orders (order_id, sample_sid, test, status) VALUES (5, 5, 2, 'O');
INSERT INTO param VALUES ('units_weight', 'kg', 'Kilograms'), ('units_weight', 'lb', 'Pounds'), ('units_height', 'cm', 'Centimetres');

-- MRN600: a new visit V601 whose sample ACC601 has no ordering provider.
INSERT INTO patient (patient_id, Patient_mrn, Patient_dob, Patient_lname, Patient_fname) VALUES (6, 'MRN600', '1992-03-04', 'Kahale', 'Noe');
INSERT INTO visit (Idx, Visitid, Patientid, Patient_mrn) VALUES (7, 'V601', 6, 'MRN600');
INSERT INTO visitinsurance (idx, visit, plastname) VALUES (7, 7, 'Kahale');
INSERT INTO sample (sid, Sample_id, Dtordered, Patient_id, Visit_id) VALUES (7, 'ACC601', '2026-12-05 08:00', 6, 7);
INSERT INTO sample_meds VALUES (7, 7, 1, 3);
