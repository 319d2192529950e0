-- The portal database: text assets and the visit number sequence.
CREATE TABLE text_asset (`name` VARCHAR(100) PRIMARY KEY, `value` TEXT);
CREATE TABLE vrn (id INT AUTO_INCREMENT PRIMARY KEY);
