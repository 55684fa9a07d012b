-- Schema of SinaFeed.mdb; stubs/OleDb creates the database from it when the file does not exist yet.
CREATE TABLE Mblog (Id INTEGER PRIMARY KEY AUTOINCREMENT, Mblogid TEXT, Uid TEXT, [Time] INT, Strtime TEXT, Source TEXT, Rtnum INT, Cmtnum INT, CreateTime TEXT);
CREATE TABLE MblogContent (Id INTEGER PRIMARY KEY AUTOINCREMENT, Ctext TEXT, Pic TEXT, MblogId INT);
CREATE TABLE MblogAt (Id INTEGER PRIMARY KEY AUTOINCREMENT, AtUserKey TEXT, AtUserValue TEXT, ContentId INT);
CREATE TABLE MblogRt (Id INTEGER PRIMARY KEY AUTOINCREMENT, Rootuid INT, Rootid TEXT, Fromuid INT, Rtnick TEXT, Rturl TEXT, Rtreason TEXT, Rootrtnum INT, MblogId INT);
CREATE TABLE Log (Errno INT, Errmsg TEXT, [Count] INT, CreateTime TEXT);
