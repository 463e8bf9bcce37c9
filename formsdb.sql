-- The forms database and its user, as App.config's iFormConnectionString names them (setup.sh).
CREATE DATABASE IF NOT EXISTS formsdb;
CREATE USER IF NOT EXISTS 'form_user'@'localhost' IDENTIFIED BY 'form_password';
CREATE USER IF NOT EXISTS 'form_user'@'127.0.0.1' IDENTIFIED BY 'form_password';
GRANT ALL PRIVILEGES ON formsdb.* TO 'form_user'@'localhost';
GRANT ALL PRIVILEGES ON formsdb.* TO 'form_user'@'127.0.0.1';
