/*
 * Collects SQLite table and column names as string constants, grouped into one nested class per
 * table, so callers write FieldNames.Person.GivenName instead of a literal. Most groups cannot be
 * created from outside, since they have private or protected constructors or are static, and are
 * used only through their constants. Some groups share columns through inheritance: Linkable adds
 * LinkID and LinkTableID to Fact, SourceLink, TagLink, Task, WebLink and Note, and the chain
 * SyncBaseTable, SyncLinkTable, SyncTemplateTable layers Id, CreateDate, ModifyDate, FtmId, AmtId
 * and IsTemplate onto the Sync groups. SQLiteReadonlyDataObject looks up FieldNames.ID to find a
 * row's key.
 */
using System;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl
{
    /// <summary>
    /// Sealed with a private constructor, so it can neither be created nor derived from; its
    /// members are reached only through the type name.
    /// </summary>
    public sealed class FieldNames
    {
        /// <summary>
        /// Read by the SQLiteReadonlyDataObject constructor to find a row's key, and reused by
        /// SyncBaseTable.Id and SyncState.Id, so a change here moves all three. Const values are
        /// embedded into code that references them when that code is built.
        /// </summary>
        public const string ID = "ID";
        public const string UID = "UID";
        public const string CreateDate = "CreateDate";
        public const string UpdateDate = "UpdateDate";
        public const string SyncVersion = "SyncVersion";
        /// <summary>
        /// Fact, Person, Relationship, ChildRelationship, FactType, MediaLink and Note each declare
        /// their own Private with the same value; inside those classes the simple name Private
        /// finds their own constant first.
        /// </summary>
        public const string Private = "Private";
        public const string ModifyDate = "ModifyDate";

        /// <summary>
        /// Declared without an access modifier, so it is private.
        /// </summary>
        FieldNames()
        {
        }

        /// <summary>
        /// Left unsealed with a protected constructor so link tables can derive from it; a derived
        /// class exposes these two names as its own, for example FieldNames.Fact.LinkID yields
        /// "LinkID".
        /// </summary>
        public class Linkable
        {
            public const string LinkID = "LinkID";
            public const string LinkTableID = "LinkTableID";

            protected Linkable()
            {
            }
        }

        /// <summary>
        /// Declares no table-name constant, unlike most table groups.
        /// </summary>
        public sealed class Journal
        {
            public const string InternalVersion = "InternalVersion";
            public const string TableName = "TableName";
            /// <summary>
            /// The member name differs from the column string: OperationType resolves to "Type".
            /// </summary>
            public const string OperationType = "Type";
            public const string ValuesData = "ValuesData";
            public const string Time = "Time";

            private Journal()
            {
            }
        }

        /// <summary>
        /// Inherits LinkID and LinkTableID from Linkable, so its rows carry the two link columns
        /// alongside the fact columns below.
        /// </summary>
        public sealed class Fact: Linkable
        {
            public const string FactTableName = "Fact";
            public const string Text = "Text";
            public const string FactTypeID = "FactTypeID";
            public const string PlaceID = "PlaceID";
            public const string Preferred = "Preferred";
            /// <summary>
            /// Same value as FieldNames.Private; declaring it here lets code inside Fact write
            /// Private unqualified.
            /// </summary>
            public const string Private = "Private";
            public const string MediaLinkedCounts = "MediaLinkedCounts";
            public const string SourceLinkedCounts = "SourceLinkedCounts";
            public const string Date = "Date";
            public const string Status = "Status";
            public const string DateSort1 = "DateSort1";
            public const string DateSort2 = "DateSort2";
            public const string DateModifier1 = "DateModifier1";
            public const string DateModifier2 = "DateModifier2";

            private Fact()
            {
            }
        }

        /// <summary>
        /// The largest group; CreateDate and UpdateDate repeat the top-level values, so
        /// FieldNames.Person.CreateDate and FieldNames.CreateDate are the same string.
        /// </summary>
        public sealed class Person
        {
            public const string PersonTableName = "Person";
            public const string Title = "Title";
            public const string GivenName = "GivenName";
            public const string FamilyName = "FamilyName";
            public const string NameSuffix = "NameSuffix";
            public const string FullName = "FullName";
            public const string FullNameReversed = "FullNameReversed";
            public const string NameFactID = "NameFactID";
            public const string PreferredRelID = "PreferredRelID";
            public const string PreferredMediaFileID = "PreferredMediaFileID";
            public const string PersonGUID = "PersonGUID";
            public const string Private = "Private";
            public const string MediaLinkedCounts = "MediaLinkedCounts";
            public const string LinkedCounts = "LinkedCounts";
            public const string Sequence = "Sequence";
            public const string BirthDate = "BirthDate";
            public const string BirthFactID = "BirthFactID";
            public const string BirthPlace = "BirthPlace";
            public const string BirthPlaceID = "BirthPlaceID";
            public const string Sex = "Sex";
            public const string SexFactID = "SexFactID";
            public const string CreateDate = "CreateDate";
            public const string UpdateDate = "UpdateDate";
            public const string BirthDateSort1 = "BirthDateSort1";
            public const string BirthDateModifier1 = "BirthDateModifier1";
            public const string BirthDateSort2 = "BirthDateSort2";
            public const string BirthDateModifier2 = "BirthDateModifier2";
            public const string BirthDateYear = "BirthDateYear";
            public const string DeathDate = "DeathDate";
            public const string DeathFactID = "DeathFactID";
            public const string DeathPlace = "DeathPlace";
            public const string DeathPlaceID = "DeathPlaceID";
            public const string DeathDateSort1 = "DeathDateSort1";
            public const string DeathDateModifier1 = "DeathDateModifier1";
            public const string DeathDateYear = "DeathDateYear";
            public const string MarriageDate = "MarriageDate";
            public const string MarriageFactID = "MarriageFactID";
            public const string MarriagePlaceID = "MarriagePlaceID";
            public const string MarriagePlace = "MarriagePlace";
            public const string MarriageDateSort1 = "MarriageDateSort1";
            public const string MarriageDateModifier1 = "MarriageDateModifier1";
            public const string MarriageDateYear = "MarriageDateYear";
            public const string PreferredMediaFileCrop = "PreferredMediaFileCrop";

            private Person()
            {
            }
        }

        /// <summary>
        /// Keyed by PersonID together with ProviderID and ExternalID, by column name only; no
        /// relationship is enforced here.
        /// </summary>
        public sealed class PersonExternal
        {
            public const string PersonExternalTableName = "PersonExternal";
            public const string PersonID = "PersonID";
            public const string ProviderID = "ProviderID";
            public const string ExternalID = "ExternalID";
            /// <summary>
            /// Status appears with the same value in Fact, PersonExternal, Relationship,
            /// FamilySearchHint, FindMyPastHint and Contact, so the string alone does not tell
            /// which table is meant.
            /// </summary>
            public const string Status = "Status";

            private PersonExternal()
            {
            }
        }

        /// <summary>
        /// Name and DisplayName match property names of IPlaceDataObject, which
        /// SQLitePlaceDataObject declares.
        /// </summary>
        public sealed class Place
        {
            public const string PlaceTableName = "Place";
            public const string Name = "Name";
            public const string DisplayName = "DisplayName";

            private Place()
            {
            }
        }

        /// <summary>
        /// Has no table-name constant; its three columns are reached only by member name.
        /// </summary>
        public sealed class Deleted
        {
            public const string ItemID = "ItemID";
            public const string TableID = "TableID";
            public const string DeleteDate = "DeleteDate";

            private Deleted()
            {
            }
        }

        /// <summary>
        /// ModifyDate repeats the top-level value, and Type and Name repeat names used by other
        /// groups.
        /// </summary>
        public sealed class Publication
        {
            public const string PublicationTableName = "Publication";
            public const string Category = "Category";
            public const string Type = "Type";
            public const string Name = "Name";
            public const string Attributes = "Attributes";
            public const string Context = "Context";
            public const string Size = "Size";
            public const string Xml = "Xml";
            public const string ModifyDate = "ModifyDate";

            private Publication()
            {
            }
        }

        /// <summary>
        /// Person1ID and Person2ID name the two people of a relationship row, and Order1 and Order2
        /// follow the same numbering.
        /// </summary>
        public sealed class Relationship
        {
            public const string RelationshipTableName = "Relationship";
            public const string Person1ID = "Person1ID";
            public const string Person2ID = "Person2ID";
            public const string RelType = "RelType";
            public const string Status = "Status";
            public const string Nature = "Nature";
            public const string Order1 = "Order1";
            public const string Order2 = "Order2";
            public const string Private = "Private";

            private Relationship()
            {
            }
        }

        /// <summary>
        /// Only column names are held here; nothing in this class checks or formats the values
        /// stored under them.
        /// </summary>
        public sealed class Repository
        {
            public const string RepositoryTableName = "Repository";
            public const string Name = "Name";
            public const string Contact = "Contact";
            public const string Address = "Address";
            public const string Phone = "Phone";
            public const string Email = "Email";

            private Repository()
            {
            }
        }

        /// <summary>
        /// Name and StringValue are also declared with the same values by SyncSettings.
        /// </summary>
        public sealed class Setting
        {
            public const string SettingTableName = "Setting";
            public const string Name = "Name";
            public const string StringValue = "StringValue";

            private Setting()
            {
            }
        }

        /// <summary>
        /// PID has the same value as MediaFile.PID and MasterSource.Pid.
        /// </summary>
        public sealed class Source
        {
            public const string SourceTableName = "Source";
            public const string MasterSourceID = "MasterSourceID";
            public const string PageNumber = "PageNumber";
            public const string Comment = "Comment";
            public const string IncludeComment = "IncludeComment";
            public const string Footnote = "Footnote";
            public const string Abbreviated = "Abbreviated";
            public const string MediaLinkedCounts = "MediaLinkedCounts";
            public const string PID = "PID";

            private Source()
            {
            }

            /// <summary>
            /// PreparedText maps to "formattedText", which starts lower-case and differs from the
            /// member name, so code should use the constant rather than retype the string.
            /// </summary>
            public sealed class CustomTable
            {
                public const string PreparedText = "formattedText";

                private CustomTable()
                {
                }
            }
        }

        /// <summary>
        /// Inherits LinkID and LinkTableID from Linkable in addition to the six source-link columns
        /// below.
        /// </summary>
        public sealed class SourceLink: Linkable
        {
            public const string SourceLinkTableName = "SourceLink";
            public const string SourceID = "SourceID";
            public const string IsSource = "IsSource";
            public const string Stars = "Stars";
            public const string CalcFlags = "CalcFlags";
            public const string Calculated = "Calculated";
            public const string Justification = "Justification";

            private SourceLink()
            {
            }
        }

        /// <summary>
        /// Inside FactType the simple name Tag finds FactType.Tag, the column constant, not this
        /// class; elsewhere in FieldNames it finds this class.
        /// </summary>
        public sealed class Tag
        {
            public const string TagTableName = "Tag";
            public const string Name = "Name";
            public const string IsSystem = "IsSystem";
            public const string Emphasize = "Emphasize";

            private Tag()
            {
            }
        }

        /// <summary>
        /// Declares only TagID; the two link columns come from Linkable, and no table-name constant
        /// is declared.
        /// </summary>
        public sealed class TagLink : Linkable
        {
            public const string TagID = "TagID";

            private TagLink()
            {
            }
        }

        /// <summary>
        /// Inside FieldNames the simple name Task finds this class rather than
        /// System.Threading.Tasks.Task from the file's using directive, so code here must fully
        /// qualify the library type.
        /// </summary>
        public sealed class Task: Linkable
        {
            public const string TaskTableName = "Task";
            public const string Category = "Category";
            public const string TaskPriority = "TaskPriority";
            /// <summary>
            /// Same value as the top-level CreateDate.
            /// </summary>
            public const string CreateDate = "CreateDate";
            public const string DueDate = "DueDate";
            public const string Complete = "Complete";
            public const string SystemTask = "SystemTask";
            public const string TaskText = "TaskText";

            private Task()
            {
            }
        }

        /// <summary>
        /// Inherits the two Linkable columns and adds Url and Title.
        /// </summary>
        public sealed class WebLink : Linkable
        {
            public const string WebLinkTableName = "WebLink";
            public const string Url = "Url";
            public const string Title = "Title";

            private WebLink()
            {
            }
        }

        /// <summary>
        /// PersonID and RelationshipID are the two reference columns; Nature1 and Nature2 are held
        /// side by side.
        /// </summary>
        public sealed class ChildRelationship
        {
            public const string ChildRelationshipTableName = "ChildRelationship";
            public const string PersonID = "PersonID";
            public const string RelationshipID = "RelationshipID";
            public const string Preferred = "Preferred";
            public const string Nature1 = "Nature1";
            public const string Nature2 = "Nature2";
            public const string ChildOrder = "ChildOrder";
            public const string Private = "Private";

            private ChildRelationship()
            {
            }
        }

        /// <summary>
        /// Its constant Tag is the column string "Tag", distinct from the nested class
        /// FieldNames.Tag.
        /// </summary>
        public sealed class FactType
        {
            public const string FactTypeTableName = "FactType";
            public const string Name = "Name";
            public const string ShortName = "ShortName";
            public const string Abbreviation = "Abbreviation";
            public const string FactClass = "FactClass";
            public const string Tag = "Tag";
            public const string FactCategory = "FactCategory";
            public const string Private = "Private";
            public const string SentenceFormat = "SentenceFormat";

            private FactType()
            {
            }
        }

        /// <summary>
        /// Redeclares ID with the same value as FieldNames.ID, so FieldNames.HistoryList.ID and
        /// FieldNames.ID are equal.
        /// </summary>
        public sealed class HistoryList
        {
            public const string HistoryListTableName = "HistoryList";
            public const string ID = "ID";
            public const string ObjectID = "ObjectID";
            public const string ActionTitle = "ActionTitle";
            public const string ActionDescription = "ActionDescription";
            public const string HistoryDate = "HistoryDate";
            public const string ObjectType = "ObjectType";
            public const string UpdateDate = "UpdateDate";

            private HistoryList()
            {
            }
        }

        /// <summary>
        /// Member and value casing differ: RepositoryId resolves to "RepositoryID" and Pid to
        /// "PID".
        /// </summary>
        public sealed class MasterSource
        {
            public const string MasterSourceTableName = "MasterSource";
            public const string Title = "Title";
            public const string SourceType = "SourceType";
            public const string TemplateData = "TemplateData";
            public const string Author = "Author";
            public const string PublisherLocation = "PublisherLocation";
            public const string PublisherName = "PublisherName";
            public const string PublishDate = "PublishDate";
            public const string RepositoryId = "RepositoryID";
            public const string CallNumber = "CallNumber";
            public const string Comments = "Comments";
            public const string Pid = "PID";
            private MasterSource()
            {
            }
            
        }

        /// <summary>
        /// FileType resolves to "Type", so the member name and the column string differ.
        /// </summary>
        public sealed class MediaFile
        {
            public const string MediaFileTableName = "MediaFile";
            public const string FileName = "FileName";
            public const string FileDate = "FileDate";
            public const string FileCaption = "FileCaption";
            public const string FileDescription = "FileDescription";
            public const string ModifiedTime = "ModifiedTime";
            public const string Thumbnail = "Thumbnail";
            public const string GUID = "GUID";
            public const string IsPrivate = "IsPrivate";
            public const string WID = "WID";
            public const string FileHash = "FileHash";
            public const string ParentID = "ParentID";
            public const string FileType = "Type";
            public const string PID = "PID";

            private MediaFile()
            {
            }
        }

        /// <summary>
        /// Declares LinkID and LinkTableID itself with the same values as Linkable instead of
        /// deriving from it, so the strings match either way.
        /// </summary>
        public sealed class MediaLink
        {
            public const string MediaLinkTableName = "MediaLink";
            public const string LinkID = "LinkID";
            public const string LinkTableID = "LinkTableID";
            public const string MediaFileID = "MediaFileID";
            public const string Private = "Private";
            public const string FileOrder = "FileOrder";

            private MediaLink()
            {
            }
        }

        /// <summary>
        /// Inherits the Linkable columns; CreateDate and ModifyDate repeat the top-level values.
        /// </summary>
        public sealed class Note: Linkable
        {
            public const string NoteTableName = "Note";
            public const string Category = "Category";
            public const string Private = "Private";
            public const string CreateDate = "CreateDate";
            public const string ModifyDate = "ModifyDate";
            public const string NoteText = "NoteText";

            private Note()
            {
            }
        }

        /// <summary>
        /// The four Subgroup columns differ only in their two middle letters: FF, FM, MF and MM.
        /// </summary>
        public sealed class PersonGroup
        {
            public const string PersonGroupTableName = "PersonGroup";
            public const string Name = "Name";
            public const string Type = "Type";
            public const string Color = "Color";
            public const string RootPersonID = "RootPersonID";
            public const string SubgroupFFID = "SubgroupFFID";
            public const string SubgroupFMID = "SubgroupFMID";
            public const string SubgroupMFID = "SubgroupMFID";
            public const string SubgroupMMID = "SubgroupMMID";
            public const string Persons = "Persons";

            private PersonGroup()
            {
            }
        }

        /// <summary>
        /// No table-name constant; its columns are PersonID, FSPersonID and Status.
        /// </summary>
        public sealed class FamilySearchHint
        {
            public const string PersonID = "PersonID";
            public const string FSPersonID = "FSPersonID";
            public const string Status = "Status";

            private FamilySearchHint()
            {
            }
        }

        /// <summary>
        /// The member is DynamicFiltersTableName, plural, but the value is "DynamicFilter",
        /// singular.
        /// </summary>
        public sealed class DynamicFilter
        {
            public const string DynamicFiltersTableName = "DynamicFilter";
            public const string Name = "Name";
            public const string Type = "Type";
            public const string RootPersonID = "RootPersonID";
            public const string Colors = "Colors";
            public const string IsFrozen = "IsFrozen";
            public const string Persons = "Persons";
            public const string ResultSetIsReady = "ResultSetIsReady";

            private DynamicFilter()
            {
            }
        }

        /// <summary>
        /// DynamicFilterID together with PersonID and ColorIndex give a result row's columns; no
        /// table-name constant is declared.
        /// </summary>
        public sealed class DynamicFilterResultSet
        {
            public const string DynamicFilterID = "DynamicFilterID";
            public const string PersonID = "PersonID";
            public const string ColorIndex = "ColorIndex";

            private DynamicFilterResultSet()
            {
            }
        }

        /// <summary>
        /// ColorIndex has the same value as DynamicFilterResultSet.ColorIndex.
        /// </summary>
        public sealed class DynamicFilterFrozen
        {
            public const string ColorIndex = "ColorIndex";

            private DynamicFilterFrozen()
            {
            }
        }



        /// <summary>
        /// FilterJson and FilterSQL are kept as separate columns beside the parameter columns
        /// StringParameter and IntParameter.
        /// </summary>
        public sealed class DynamicFilterItem
        {
            public const string DynamicFilterItemTableName = "DynamicFilterItem";
            public const string FilterID = "FilterID";
            public const string FilterJson = "FilterJson";
            public const string FilterSQL = "FilterSQL";

            public const string OperationID = "OperationID";

            public const string IncludeID = "IncludeID";
            public const string IncludeFilter = "IncludeFilter";

            public const string OrderNum = "OrderNum";
            public const string ParentItem = "ParentItem";

            public const string StringParameter = "StringParameter";
            public const string IntParameter = "IntParameter";
            private DynamicFilterItem()
            {
            }
        }

        /// <summary>
        /// Redeclares ID with the same value as FieldNames.ID.
        /// </summary>
        public sealed class FindMyPastHint
        {
            public const string ID = "ID";
            public const string FMP_PersonID = "FMP_PersonID";
            public const string Status = "Status";

            private FindMyPastHint()
            {
            }
        }

        /// <summary>
        /// Root of the Sync chain with a public constructor; Id = ID resolves to the outer
        /// FieldNames.ID, so it equals "ID".
        /// </summary>
        public class SyncBaseTable
        {
            public const string Id = ID;
            public const string CreateDate = "CreateDate";
            public const string ModifyDate = "ModifyDate";

            public SyncBaseTable()
            {
            }
        }

        /// <summary>
        /// Adds FtmId and AmtId on top of SyncBaseTable's three columns.
        /// </summary>
        public class SyncLinkTable : SyncBaseTable
        {
            public const string FtmId = "FtmId";
            public const string AmtId = "AmtId";

            public SyncLinkTable()
            {
            }
        }

        /// <summary>
        /// Adds IsTemplate; groups derived from it get six inherited names.
        /// </summary>
        public class SyncTemplateTable : SyncLinkTable
        {
            public const string IsTemplate = "IsTemplate";

            public SyncTemplateTable()
            {
            }
        }

        /// <summary>
        /// Worked example of the chain: FieldNames.SyncPerson exposes Id, CreateDate, ModifyDate,
        /// FtmId, AmtId, IsTemplate and FamilySearchId, seven names in all.
        /// </summary>
        public sealed class SyncPerson : SyncTemplateTable
        {
            public const string FamilySearchId = "FamilySearchId";

            private SyncPerson()
            {
            }
        }

        /// <summary>
        /// Derives from SyncLinkTable, so it has FtmId and AmtId but no IsTemplate.
        /// </summary>
        public sealed class SyncArtifact : SyncLinkTable
        {
            public const string Size = "Size";
            public const string FtmWID = "FtmWID";
            public const string AmtWidth = "AmtWidth";
            public const string AmtHeight = "AmtHeight";
            
            public const string FtmFileCaption = "FtmFileCaption";
            public const string FtmFileDescription = "FtmFileDescription";
            public const string FtmFileDate = "FtmFileDate";


            private SyncArtifact()
            {
            }
        }

        /// <summary>
        /// Type and OwnerId here repeat names used by other Sync groups with the same strings.
        /// </summary>
        public sealed class SyncArtifactReference : SyncLinkTable
        {
            public const string PersonId = "PersonId";
            public const string OwnerId = "OwnerId";
            public const string Type = "Type";

            private SyncArtifactReference()
            {
            }
        }

        /// <summary>
        /// Gets IsTemplate from SyncTemplateTable along with OwnerId and CitationId.
        /// </summary>
        public sealed class SyncCitation : SyncTemplateTable
        {
            public const string OwnerId = "OwnerId";
            public const string CitationId = "CitationId";

            private SyncCitation()
            {
            }
        }

        /// <summary>
        /// Derives from SyncLinkTable, so it carries FtmId and AmtId but not IsTemplate.
        /// </summary>
        public sealed class SyncCitationReference : SyncLinkTable
        {
            public const string PersonId = "PersonId";
            public const string FactId = "FactId";
            public const string CitationId = "CitationId";

            private SyncCitationReference()
            {
            }
        }

        /// <summary>
        /// Adds only OwnerId to the six inherited template columns.
        /// </summary>
        public sealed class SyncFact : SyncTemplateTable
        {
            public const string OwnerId = "OwnerId";

            private SyncFact()
            {
            }
        }

        /// <summary>
        /// Derives from SyncLinkTable rather than SyncTemplateTable, so unlike SyncFact it has no
        /// IsTemplate.
        /// </summary>
        public sealed class SyncFactDelete : SyncLinkTable
        {
            public const string OwnerId = "OwnerId";

            private SyncFactDelete()
            {
            }
        }

        /// <summary>
        /// PersonId and OtherId name the two ends; OwnerId and Type are added beside them.
        /// </summary>
        public sealed class SyncRelationship : SyncLinkTable
        {
            public const string PersonId = "PersonId";
            public const string OtherId = "OtherId";
            public const string OwnerId = "OwnerId";
            public const string Type = "Type";

            private SyncRelationship()
            {
            }
        }


        /// <summary>
        /// Adds no columns; all six of its names come from SyncTemplateTable.
        /// </summary>
        public sealed class SyncRepository : SyncTemplateTable
        {
            private SyncRepository()
            {
            }
        }

        /// <summary>
        /// Not part of the Sync chain; Id = ID resolves to FieldNames.ID, and the table name uses
        /// an underscore, "Sync_State".
        /// </summary>
        public sealed class SyncState
        {
            public const string SyncStateTableName = "Sync_State";
            public const string Id = ID;
            public const string FileId = "FileId";
            public const string FtmId = "FtmId";
            public const string TreeId = "TreeId";
            public const string TreeName = "TreeName";
            public const string TreeRights = "TreeRights";
            public const string LocaleId = "LocaleId";
            public const string TreeModified = "TreeModified";
            public const string SyncStatus = "SyncStatus";
            public const string SyncType = "SyncType";
            public const string SyncStart = "SyncStart";
            public const string SyncEnd = "SyncEnd";
            public const string LastSync = "LastSync";
            public const string ErrorCode = "ErrorCode";
            public const string ErrorMessage = "ErrorMessage";
            public const string IsSyncing = "IsSyncing";
            public const string HintsSyncState = "HintsSyncState";

            private SyncState()
            {
            }
        }

        /// <summary>
        /// AmtId here resolves to "AMTId", while SyncLinkTable.AmtId is "AmtId"; an ordinal,
        /// case-sensitive string comparison treats them as different keys, though SQLite matches
        /// column names without regard to case.
        /// </summary>
        public sealed class SyncMedia : SyncBaseTable
        {
            public const string SyncMediaTableName = "Sync_Media";
              public const string Path = "Path";
            /// <summary>
            /// State is a column name here and in Cloud_Media, not a DataObjectState value.
            /// </summary>
            public const string State = "State";
            public const string Attempts = "Attempts";
            public const string AmtId = "AMTId";
            public const string LastAttemptDate = "LastAttemptDate";
            public const string DownloadUrl = "DownloadUrl";
            public const string UserDocStoreFileId = "UserDocStoreFileId";
            public const string FtmMediaId = "FtmMediaId";
            public const string EndpointType = "EndpointType";

            private SyncMedia()
            {
            }
        }

        /// <summary>
        /// OwnerType and IsResearchNote sit beside OwnerId, with FtmId and AmtId inherited.
        /// </summary>
        public sealed class SyncNote : SyncLinkTable
        {
            public const string OwnerId = "OwnerId";
            public const string OwnerType = "OwnerType";
            public const string IsResearchNote = "IsResearchNote";
            public const string IsPrivate = "IsPrivate";

            private SyncNote()
            {
            }
        }

        /// <summary>
        /// Declares no constructor, so it has a public default one; Name and StringValue match
        /// Setting's values.
        /// </summary>
        public sealed class SyncSettings : SyncBaseTable
        {
            public const string Name = "Name";
            public const string StringValue = "StringValue";
        }

        /// <summary>
        /// Adds nothing to SyncTemplateTable, like SyncRepository.
        /// </summary>
        public sealed class SyncSource : SyncTemplateTable
        {
            private SyncSource()
            {
            }
        }

        /// <summary>
        /// Standalone group, not derived from the Sync chain, so it has no Id or date columns of
        /// its own.
        /// </summary>
        public sealed class SyncMediaTag
        {
            public const string PersonAmtId = "PersonAmtId";
            public const string MediaAmtId = "MediaAmtId";
            public const string AmtRect = "AmtRect";

            private SyncMediaTag()
            {
            }
        }

        /// <summary>
        /// TableID has the same value as Deleted.TableID and ChangeCommand.TableID.
        /// </summary>
        public sealed class UndoObjects
        {
            public const string ObjectID = "ObjectID";
            public const string TableID = "TableID";
            public const string ObjectData = "ObjectData";

            private UndoObjects()
            {
            }
        }

        /// <summary>
        /// Static, so it cannot be created or derived from, and needs no private constructor.
        /// </summary>
        public static class AWNode
        {
            public const string AWNodeTableName = "AWNode";
            public const string ParentID = "ParentID";
            public const string MediaFileID = "MediaFileID";
            public const string ObjectType = "ObjectType";
            public const string ActiveChildren = "ActiveChildren";
            public const string Payload = "Payload";
        }

        /// <summary>
        /// NodeID and FileName are the columns alongside the table name.
        /// </summary>
        public static class AWNodeMedia
        {
            public const string AWNodeMediaTableName = "AWNodeMedia";
            public const string NodeID = "NodeID";
            public const string FileName = "FileName";
        }

        /// <summary>
        /// OldValues and NewValues are separate columns, and OrderNumber sits next to
        /// ChangeMacroCommandID.
        /// </summary>
        public static class ChangeCommand
        {
            public const string ChangeCommandTableName = "ChangeCommand";
            public const string TableID = "TableID";
            public const string OldValues = "OldValues";
            public const string NewValues = "NewValues";
            public const string ChangeMacroCommandID = "ChangeMacroCommandID";
            public const string OrderNumber = "OrderNumber";
            public const string Title = "Title";
            public const string Description = "Description";
        }

        /// <summary>
        /// Inside this class the simple name Deleted finds its "Deleted" constant, not the nested
        /// class FieldNames.Deleted.
        /// </summary>
        public static class ChangeMacroCommand
        {
            public const string ChangeMacroCommandTableName = "ChangeMacroCommand";
            public const string Title = "Title";
            public const string Description = "Description";
            public const string Date = "Date";
            public const string IsHidden = "IsHidden";
            public const string Owner = "Owner";
            public const string OwnerId = "OwnerId";
            public const string Type = "Type";
            public const string Deleted = "Deleted";
        }

        /// <summary>
        /// No table-name constant; its name includes an underscore, unlike the other groups.
        /// </summary>
        public static class Cloud_Media
        {
            public const string MediaFileID = "MediaFileID";
            public const string TypeID = "TypeID";
            public const string State = "State";
        }

        /// <summary>
        /// AuthorID also appears in StickyNote with the same value.
        /// </summary>
        public static class Contact
        {
            public const string ContactTableName = "Contact";
            public const string InvitationSource = "InvitationSource";
            public const string InvitationSourceType = "InvitationSourceType";
            public const string Status = "Status";
            public const string Hidden = "Hidden";
            public const string AuthorID = "AuthorID";
            public const string ContactDetailID = "ContactDetailID";
            public const string AcceptedModifyDate = "AcceptedModifyDate";
            public const string DocViewedDate = "DocViewedDate";
        }

        /// <summary>
        /// PersonID, Provider and ProviderID repeat names used by PersonExternal and other groups.
        /// </summary>
        public static class ContactDetail
        {
            public const string ContactDetailTableName = "ContactDetail";
            public const string FamilyName = "FamilyName";
            public const string GivenName = "GivenName";
            public const string NameSuffix = "NameSuffix";
            public const string BirthDate = "BirthDate";
            public const string Sex = "Sex";
            public const string Notes = "Notes";
            public const string PreferredEmailContactID = "PreferredEmailContactID";
            public const string PersonID = "PersonID";
            public const string Provider = "Provider";
            public const string ProviderID = "ProviderID";
            public const string GuestID = "GuestID";
            public const string Flags = "Flags";
            public const string InvitationData = "InvitationData";
            public const string Thumbnail = "Thumbnail";
        }

        /// <summary>
        /// MediaFileId resolves to "MediaFileID", so the member and value casing differ.
        /// </summary>
        public static class MediaFileOriginal
        {
            public const string MediaFileOriginalTableName = "MediaFileOriginal";
            public const string MediaFileId = "MediaFileID";
            public const string FileHash = "FileHash";
        }

        /// <summary>
        /// The last group; HasPendingChanges and IsDeleted are plain column names here.
        /// </summary>
        public static class StickyNote
        {
            public const string StickyNoteTableName = "StickyNote";
            public const string PersonID = "PersonID";
            public const string PersonName = "PersonName";
            public const string NoteID = "NoteID";
            public const string Text = "Text";
            public const string CreatorEmail = "CreatorEmail";
            public const string CreatorAlias = "CreatorAlias";
            public const string IsHint = "IsHint";
            public const string ProcessingStatus = "ProcessingStatus";
            public const string IsLiked = "IsLiked";
            public const string AuthorID = "AuthorID";
            public const string AuthorPersonID = "AuthorPersonID";
            public const string HasPendingChanges = "HasPendingChanges";
            public const string IsDeleted = "IsDeleted";
        }
    }
}
