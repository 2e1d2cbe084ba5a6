-- Schema of a blank collection database (SqliteOutput.CopyBlankDatabase): the tables that
-- LoginEvents fills with one eventlogs row, one computers row and a row per logon event.
CREATE TABLE eventlogs (id INTEGER PRIMARY KEY, logname TEXT);
CREATE TABLE computers (id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE logonevents (id INTEGER PRIMARY KEY, computerid INTEGER, utctime TEXT, accountname TEXT, accountdomain TEXT, logontype TEXT, sourceaddress TEXT, logonprocess TEXT, authpackage TEXT, processname TEXT, eventId TEXT);
