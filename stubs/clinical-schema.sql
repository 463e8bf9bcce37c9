-- STAND-IN schema of the clinical SQL Server (PROD and DEV alike), in SQLite: the tables and the two
-- stored procedures that the program uses, and a small sample for trying it. The SQL Server stand-in
-- runs this file once in each new database file.
CREATE TABLE webservicedata (MySQL_RNVisitID INT, MatchedToRNVisitID INT);
CREATE TABLE Forms_definitions (MySQL_ZCPage_Name TEXT, MySQL_ZCPage_Version INT);
CREATE TABLE IFormImporterFieldData (MySQLRNVisitID INT, MatchedToRNVisitID INT, MySQLTableName TEXT, MySQLMedicationName TEXT, MySQLMedicationID INT, FieldName TEXT, FieldValue TEXT);
CREATE TABLE ErrorLog (Source TEXT, Error TEXT, [Timestamp] TEXT, Username TEXT);
CREATE TABLE ScheduleofVisits_Forms (ScheduleofVisits_FormsID INTEGER PRIMARY KEY, MySQL_RNVisitID INT, FormName TEXT, EmailDue INT);

-- The stored procedures: each body runs with the call's parameters bound by name.
CREATE TABLE stand_in_procedures (name TEXT PRIMARY KEY, body TEXT);
INSERT INTO stand_in_procedures VALUES ('ins_IFormImporterFieldData',
  'INSERT INTO IFormImporterFieldData (MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName, MySQLMedicationName, MySQLMedicationID, FieldName, FieldValue)
   VALUES (@MySQLRNVisitID, @MatchedToRNVisitID, @MySQLTableName, @MySQLMedicationName, @MySQLMedicationID, @FieldName, @FieldValue)');
INSERT INTO stand_in_procedures VALUES ('ScheduleofVisits_Forms_GetFormsToEmail',
  'SELECT ScheduleofVisits_FormsID, MySQL_RNVisitID, FormName FROM ScheduleofVisits_Forms WHERE MySQL_RNVisitID = @MySQLRNVisitID AND EmailDue = 1 ORDER BY ScheduleofVisits_FormsID');

-- Sample: visit 1001, matched to RNVisitID 5001.
INSERT INTO webservicedata VALUES (1001, 5001);
INSERT INTO Forms_definitions VALUES ('1_aide_evaluation_form', 1), ('1_aide_evaluation_form', 2), ('rn_visit_note', 3), ('2_vital_signs', 1);
INSERT INTO ScheduleofVisits_Forms (MySQL_RNVisitID, FormName, EmailDue) VALUES (1001, 'rn_visit_note', 1), (1001, 'vital_signs', 0);
