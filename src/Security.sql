-- The tables that the Security module reads, with the columns that its queries use.
CREATE TABLE emp00 (id INT PRIMARY KEY, persno INT NOT NULL, persname VARCHAR(50), passw VARCHAR(50), lockfl INT NOT NULL DEFAULT 0, HOSType INT NOT NULL DEFAULT 0, bclass INT);
CREATE TABLE emp01 (empid INT NOT NULL, userdomain VARCHAR(50) NOT NULL, username VARCHAR(50) NOT NULL);
CREATE TABLE lev00 (uclass INT PRIMARY KEY, utext VARCHAR(50), sysid INT NOT NULL DEFAULT 0);
CREATE TABLE bos03 (bclass INT NOT NULL, fctno INT NOT NULL, fctper INT NOT NULL, fctflg INT NOT NULL DEFAULT 0);
CREATE TABLE bosfc (fctno INT NOT NULL, lang INT NOT NULL, device_no INT NOT NULL DEFAULT 0, fcttext VARCHAR(100), lockfl INT NOT NULL DEFAULT 0);
CREATE TABLE stn00 (ID INT PRIMARY KEY, recno INT NOT NULL, SiteID INT, IsHOS INT NOT NULL DEFAULT 0);
CREATE TABLE stn01 (recno INT NOT NULL, SiteID INT NOT NULL, BusinessModeID INT NOT NULL);
CREATE TABLE BusinessModesBosfc (BusinessModeID INT NOT NULL, fctno INT NOT NULL, maxfctper INT NOT NULL, fctflg INT NOT NULL);
