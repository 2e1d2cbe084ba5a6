-- The network data file (NDF): every table and column that MergeWorker reads or writes.
-- Tables filled from the Linux and macOS documents have the model classes' field names as columns.
CREATE TABLE domains (id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE computers (id INTEGER PRIMARY KEY, domainId INTEGER, scanRecordId INTEGER, discovery_ips_id INTEGER,
    name TEXT, installDate TEXT, localDomain TEXT, serviceTag TEXT, lastLogon TEXT, lastLogonTimestamp TEXT,
    localrun TEXT, cdfrun TEXT, hipaarun TEXT, os TEXT, osVersion TEXT, caption TEXT, osArchitecture TEXT,
    ipAddresses TEXT, manufacturer TEXT, makeModel TEXT, processorName TEXT, cpu TEXT, cpuCount TEXT,
    cpuCoreCount TEXT, ram TEXT);
CREATE TABLE collectionDetails (id INTEGER PRIMARY KEY, property TEXT, value TEXT);
CREATE TABLE scanStats (id INTEGER PRIMARY KEY, guid TEXT, property TEXT, value TEXT);

CREATE TABLE rsopComputer (id INTEGER PRIMARY KEY, computerId INTEGER, computer TEXT, domain TEXT, collectedUtc TEXT);
CREATE TABLE rsopAccountData (id INTEGER PRIMARY KEY, computerId INTEGER, rsopComputerId INTEGER, sid TEXT, sidType TEXT, name TEXT);
CREATE TABLE rsopUser (id INTEGER PRIMARY KEY, computerId INTEGER, rsopComputerId INTEGER, user TEXT);
CREATE TABLE rsopNvp (id INTEGER PRIMARY KEY, computerId INTEGER, rsopComputerId INTEGER, parentId INTEGER, type TEXT, name TEXT, value TEXT);
CREATE TABLE rsopPolicy (id INTEGER PRIMARY KEY, computerId INTEGER, rsopComputerId INTEGER, parentId INTEGER, type TEXT, name TEXT);
CREATE TABLE rsopGpo (id INTEGER PRIMARY KEY, computerId INTEGER, rsopComputerId INTEGER, rsopPolicyId INTEGER, name TEXT);

CREATE TABLE panFiles (id INTEGER PRIMARY KEY, computerId INTEGER, filename TEXT, accessTime TEXT, createdTime TEXT, modifiedTime TEXT);
CREATE TABLE panEntries (id INTEGER PRIMARY KEY, computerId INTEGER, panFileId INTEGER, cardType TEXT, cardNumber TEXT, count TEXT);
CREATE TABLE gdprFiles (id INTEGER PRIMARY KEY, computerId INTEGER, filename TEXT, accessTime TEXT, createdTime TEXT, modifiedTime TEXT);
CREATE TABLE gdprEntries (id INTEGER PRIMARY KEY, computerId INTEGER, gdprFileId INTEGER, country TEXT, triggerTerm TEXT, matchValue TEXT, offset TEXT);

CREATE TABLE antiVirusProducts (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, type TEXT, isEnabled TEXT, upToDate TEXT, exePath TEXT);
CREATE TABLE antiVirusProductKvps (id INTEGER PRIMARY KEY, computerId INTEGER, productId INTEGER, key TEXT, val TEXT);
CREATE TABLE antiSpywareProducts (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, type TEXT, isEnabled TEXT, upToDate TEXT, exePath TEXT);
CREATE TABLE antiSpywareProductKvps (id INTEGER PRIMARY KEY, computerId INTEGER, productId INTEGER, key TEXT, val TEXT);

CREATE TABLE shares (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, path TEXT);
CREATE TABLE sharesFolderSecurity (id INTEGER PRIMARY KEY, shareId INTEGER, trustee TEXT, rights TEXT);
CREATE TABLE sharesTrustees (id INTEGER PRIMARY KEY, shareId INTEGER, trustee TEXT, rights TEXT);

CREATE TABLE listeningPortsLocal (id INTEGER PRIMARY KEY, computerId INTEGER, port TEXT, protocol TEXT);
CREATE TABLE encryptionDetected (id INTEGER PRIMARY KEY, computerId INTEGER, encryptionType TEXT);
CREATE TABLE hipaaMedicalFiles (id INTEGER PRIMARY KEY, computerId INTEGER, filename TEXT);
CREATE TABLE hipaaMailFiles (id INTEGER PRIMARY KEY, computerId INTEGER, filename TEXT);
CREATE TABLE webServerLogs (id INTEGER PRIMARY KEY, computerId INTEGER, server TEXT, path TEXT);

CREATE TABLE linuxCpus (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, cores TEXT);
CREATE TABLE linuxPackages (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, version TEXT);
CREATE TABLE linuxMemoryBanks (id INTEGER PRIMARY KEY, computerId INTEGER, slot TEXT, size TEXT);
CREATE TABLE linuxNics (id INTEGER PRIMARY KEY, computerId INTEGER, ip TEXT);
CREATE TABLE linuxMountPoints (id INTEGER PRIMARY KEY, computerId INTEGER, device TEXT, path TEXT);
CREATE TABLE linuxLastLogin (id INTEGER PRIMARY KEY, computerId INTEGER, user TEXT, time TEXT);
CREATE TABLE linuxResolvConf (id INTEGER PRIMARY KEY, computerId INTEGER, domain TEXT, dnsServers TEXT, searchDomains TEXT);
CREATE TABLE linuxFirewalls (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, status TEXT);

CREATE TABLE macOsApps (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT, version TEXT);
CREATE TABLE macOsMemoryBanks (id INTEGER PRIMARY KEY, computerId INTEGER, slot TEXT, size TEXT);
CREATE TABLE macOsNics (id INTEGER PRIMARY KEY, computerId INTEGER, ipV4Addresses TEXT);
CREATE TABLE macOsMountPoints (id INTEGER PRIMARY KEY, computerId INTEGER, device TEXT, path TEXT);
CREATE TABLE macOsDiagnostics (id INTEGER PRIMARY KEY, computerId INTEGER, lastRun TEXT, result TEXT);
CREATE TABLE macOsFirewall (id INTEGER PRIMARY KEY, computerId INTEGER, status TEXT);
CREATE TABLE macOsHardware (id INTEGER PRIMARY KEY, computerId INTEGER, modelName TEXT, processorName TEXT, processorSpeed TEXT,
    numberOfProcessors TEXT, totalNumberOfCores TEXT, memory TEXT);
CREATE TABLE macOsLastLogin (id INTEGER PRIMARY KEY, computerId INTEGER, user TEXT, time TEXT);
CREATE TABLE macOsSoftware (id INTEGER PRIMARY KEY, computerId INTEGER, computerName TEXT, kernelVersion TEXT, systemVersion TEXT);
CREATE TABLE macOsResolvConf (id INTEGER PRIMARY KEY, computerId INTEGER, domain TEXT, dnsServers TEXT, searchDomains TEXT);
