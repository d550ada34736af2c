-- Rebuilds a StickyNote table created with constraints; {0} gives the AuthorID and AuthorPersonID values.
DROP TABLE IF EXISTS StickyNote_Old;
ALTER TABLE StickyNote RENAME TO StickyNote_Old;
CREATE TABLE StickyNote (ID INTEGER PRIMARY KEY, PersonID INTEGER, PersonName TEXT, NoteID INTEGER, Text TEXT, CreatorEmail TEXT DEFAULT '', CreatorAlias TEXT, IsHint INTEGER DEFAULT 0, ProcessingStatus INTEGER DEFAULT 0, IsLiked INTEGER DEFAULT 0, AuthorID TEXT NULL, AuthorPersonID INTEGER NULL, HasPendingChanges INTEGER DEFAULT 0, IsDeleted BOOLEAN NOT NULL DEFAULT 0, CreateDate DATETIME DEFAULT (strftime('%s','now')), UpdateDate DATETIME DEFAULT (strftime('%s','now')), SyncVersion INTEGER DEFAULT 0, UID TEXT DEFAULT (GENERATE_UID()));
INSERT INTO StickyNote (ID, PersonID, PersonName, NoteID, Text, CreatorEmail, CreatorAlias, IsHint, ProcessingStatus, IsLiked, AuthorID, AuthorPersonID, HasPendingChanges, IsDeleted, CreateDate)
SELECT o.ID, o.PersonID, o.PersonName, o.NoteID, o.Text, o.CreatorEmail, o.CreatorAlias, o.IsHint, o.ProcessingStatus, o.IsLiked, {0}o.HasPendingChanges, o.IsDeleted, o.CreateDate FROM StickyNote_Old o;
DROP TABLE StickyNote_Old;
