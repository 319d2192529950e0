-- One portal client's database (wp2_<client id>).
CREATE TABLE `user` (user_id INT AUTO_INCREMENT PRIMARY KEY, enabled TINYINT(1) NOT NULL DEFAULT 1, user_code VARCHAR(40) UNIQUE,
    user_fname VARCHAR(100), user_lname VARCHAR(100), full_name VARCHAR(200), username VARCHAR(100) UNIQUE, password VARCHAR(200),
    action_name VARCHAR(200), permissions INT NOT NULL DEFAULT 0);
CREATE TABLE physician (id INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(40), upin VARCHAR(40), lastName VARCHAR(100),
    firstName VARCHAR(100), middleName VARCHAR(100), enabled TINYINT(1) NOT NULL DEFAULT 1);
CREATE TABLE race (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(20));
CREATE TABLE ethnicgroup (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(20));
CREATE TABLE relationship (idx INT AUTO_INCREMENT PRIMARY KEY, Code VARCHAR(20));
CREATE TABLE billingtype (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(20), `desc` VARCHAR(100));
CREATE TABLE insurance (Idx INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100), Addr1 VARCHAR(100), Addr2 VARCHAR(100), City VARCHAR(100),
    State VARCHAR(20), Zip VARCHAR(20), Phone VARCHAR(20), Fax VARCHAR(20), Contact VARCHAR(100), CarrierCode VARCHAR(40) UNIQUE);
CREATE TABLE medications (idx INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100));
CREATE TABLE systests (ts_id INT AUTO_INCREMENT PRIMARY KEY, ts_name VARCHAR(100), ts_code VARCHAR(20), ts_instructions VARCHAR(200),
    ts_container VARCHAR(100), ts_supports_priority TINYINT(1) NOT NULL DEFAULT 0, ts_requires_approval TINYINT(1) NOT NULL DEFAULT 0,
    ts_order INT, ts_visible TINYINT(1) NOT NULL DEFAULT 1);
CREATE TABLE icd (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(20), description VARCHAR(200));
CREATE TABLE param (module_name VARCHAR(40), `name` VARCHAR(40), `value` VARCHAR(100));
CREATE TABLE lorvolix_tokens (id INT AUTO_INCREMENT PRIMARY KEY, token VARCHAR(200));

CREATE TABLE patient (patient_id INT AUTO_INCREMENT PRIMARY KEY, Patient_mrn VARCHAR(40), Patient_ssn VARCHAR(20), Patient_dob DATETIME,
    Patient_sex VARCHAR(10), Patient_maiden VARCHAR(100), Patient_lname VARCHAR(100), Patient_fname VARCHAR(100), Patient_initial VARCHAR(10),
    Patient_race VARCHAR(20), Patient_ethnicity VARCHAR(20), Addr1 VARCHAR(100), Addr2 VARCHAR(100), City VARCHAR(100), State VARCHAR(20),
    Zip VARCHAR(20), Country VARCHAR(40), Homephone VARCHAR(20), Workphone VARCHAR(20), Cellphone VARCHAR(20), Email VARCHAR(100),
    Island VARCHAR(100), primary_physician INT);
CREATE TABLE visit (Idx INT AUTO_INCREMENT PRIMARY KEY, Visitid VARCHAR(40), Patientid INT, Patient_mrn VARCHAR(40), HeightUnits VARCHAR(10),
    WeightUnits VARCHAR(10), Admitdatetime DATETIME, BillingCode INT, Height VARCHAR(20), Weight VARCHAR(20), Room VARCHAR(20), Ward VARCHAR(20));
CREATE TABLE visitinsurance (idx INT AUTO_INCREMENT PRIMARY KEY, visit INT, glastname VARCHAR(100), gfirstname VARCHAR(100), gmi VARCHAR(10),
    gaddr1 VARCHAR(100), gaddr2 VARCHAR(100), gcity VARCHAR(100), gstate VARCHAR(20), gzip VARCHAR(20), grelationship VARCHAR(20),
    workmanscomp TINYINT(1), pinsid INT, pgroupnumber VARCHAR(40), pplancode VARCHAR(40), ppolicynumber VARCHAR(40), pfirstname VARCHAR(100),
    plastname VARCHAR(100), pmi VARCHAR(10), prelationship VARCHAR(20), sinsid INT, sgroupnumber VARCHAR(40), splancode VARCHAR(40),
    spolicynumber VARCHAR(40), sfirstname VARCHAR(100), slastname VARCHAR(100), smi VARCHAR(10), srelationship VARCHAR(20));
CREATE TABLE sample (sid INT AUTO_INCREMENT PRIMARY KEY, Sample_id VARCHAR(40), Placer VARCHAR(40), Filler VARCHAR(40), Fasting VARCHAR(10),
    Status VARCHAR(10), Dtcollected DATETIME, Dtordered DATETIME, Ordering_provider INT, Orderedby INT, Collectedby INT, Patient_id INT,
    patient_mrn VARCHAR(40), Visit_id INT, visit_rn VARCHAR(40));
CREATE TABLE sample_meds (idx INT AUTO_INCREMENT PRIMARY KEY, sid INT, med_idx INT, hrs INT);
CREATE TABLE orders (order_id INT AUTO_INCREMENT PRIMARY KEY, sample_sid INT, test INT, status VARCHAR(10), priority VARCHAR(10),
    collected_timestamp DATETIME, collector_identifier INT, requested_timestamp DATETIME, requestor_identifier INT,
    received_timestamp DATETIME, ordering_provider INT);
CREATE TABLE order_icd (idx INT AUTO_INCREMENT PRIMARY KEY, oid INT, sid INT, icd_idx INT);
