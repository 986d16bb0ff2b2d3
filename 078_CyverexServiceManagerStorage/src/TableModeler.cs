/*
 * Models one SQL Server table for either creation or upgrade, depending on the creation flag. In
 * creation mode, added columns collect in the base column collection, and GetCommandsAsync later
 * emits one CREATE TABLE with a primary key constraint. In upgrade mode, each change goes at once
 * to the database modeler's UpgradeTable as SQL, tagged with the target version and guarded by a
 * Database.Conditions check. Indexes and triggers go to their own modeler types, and the
 * constructor applies the chosen template's standard columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage {
public class TableModeler : ColumnCollection<ITableModeler>, ITableModeler {
	public TableModeler(DatabaseModeler databaseModeler,
		bool creation, bool upgrade, string name, TableTemplate template, ILog logger, int targetVersion,
		Func<bool> execCondition) : base(databaseModeler, upgrade, logger, targetVersion, execCondition) {
		// Must be set before InitTemplate, because AddColumnModel reads it to decide whether
		// template columns are collected or sent as ALTER TABLE ADD statements.
		this.creation = creation;
		this.TableName = name;
		InitTemplate(template);
		}

	public string TableName { get; }

	/// <summary>
	/// Falls back to persistentId when neither SetPimaryKey nor AddIdentity has named a key.
	/// </summary>
	public string PrimaryKey =>
		primaryKey ?? "persistentId";

	public ITableModeler AddInheritance( ) {
		AddObjectType();
		return AddJson();
		}

	public ITableModeler AddObjectType( ) =>
		AddText("objectType", 128, true, null);

	/// <summary>
	/// Makes objectType a computed column holding a constant Unicode literal, so type Foo gives
	/// N'Foo'.
	/// </summary>
	public ITableModeler AddComputedObjectType(string type) =>
		AddComputed("objectType", $"N'{type}'", false);

	public ITableModeler AddJson( ) =>
		AddText("jsonBlob", int.MaxValue, true, null);

	public ITableModeler AddVersioning( ) {
		AddInt("version", false, 0);
		return AddGuid("templateId", true, null);
		}

	public ITableModeler AddName(int length = 450) =>
		AddText("name", length, false, null);

	public ITableModeler AddIdentity(string name) {
		// Only the first identity column becomes the key, so a Base template's persistentId keeps
		// it if another identity is added later; an earlier SetPimaryKey call also wins.
		if(primaryKey == null) {
			SetPimaryKey(name);
			}
		return AddColumnModel(new ColumnModeler(name, "bigint", ColumnLength.None, false) { Identity = true, });
		}

	public ITableModeler AddIndex(string name, bool unique, params string[] columns) {
		// The new index modeler is not kept here; the method returns this table for chaining.
		_ = new IndexModeler(logger, databaseModeler, true, IsUpgrade, TableName, name, unique,
			TargetVersion, null, columns);
		return this;
		}

	public ITableModeler AddIndex(params string[] columns) {
		_ = new IndexModeler(logger, databaseModeler, true, IsUpgrade, TableName, false,
			TargetVersion, null, columns);
		return this;
		}

	public ITableModeler AddUniqueIndex(params string[] columns) {
		_ = new IndexModeler(logger, databaseModeler, true, IsUpgrade, TableName, true,
			TargetVersion, null, columns);
		return this;
		}

	public IIndexModeler AddIndexWithOptions(string name, bool unique,
		params string[] columns) =>
		new IndexModeler(logger, databaseModeler, true, IsUpgrade, TableName, name, unique, TargetVersion, null, columns);

	public IIndexModeler AddIndexWithOptions(bool unique, params string[] columns) =>
		new IndexModeler(logger, databaseModeler, true, IsUpgrade, TableName, unique, TargetVersion, null, columns);

	public ITableModeler AddTrigger(string name, TriggerOperation ops, string body) {
		_ = new TriggerModeler(logger, databaseModeler, true, IsUpgrade, TableName, name, ops, body,
			TargetVersion, null);
		return this;
		}

	public ITableModeler AddColumnStore() {
		// In creation mode, the flag makes GetCommandsAsync declare the primary key NONCLUSTERED,
		// and the columnstore index goes through AddRawCommand with its own create-index check.
		if(creation) {
			columnStore = true;
			databaseModeler.AddRawCommand(GetColumnStoreCommand(), TableName, false, null,
				() => Database.Conditions.CanCreateIndex(DefaultColumnStoreName, TableName));
			}
		else {
			// A table can hold only one clustered index, so the existing primary key constraint is
			// dropped first, the clustered columnstore index is created next, and the key is
			// re-added as NONCLUSTERED, queued in that order.
			var cmd = $"ALTER TABLE [{TableName}] DROP CONSTRAINT {DefaultPkIndexName}";
			databaseModeler.UpgradeTable(TargetVersion, TableName, cmd,
				() => Database.Conditions.CanDeleteIndex(DefaultPkIndexName, TableName));
			databaseModeler.UpgradeTable(TargetVersion, TableName,
				GetColumnStoreCommand(),
				() => Database.Conditions.CanCreateIndex(DefaultColumnStoreName, TableName));
			var column = $"ALTER TABLE [{TableName}] ADD CONSTRAINT {DefaultPkIndexName} PRIMARY KEY NONCLUSTERED ({PrimaryKey})";
			databaseModeler.UpgradeTable(TargetVersion, TableName,
				column,
				() => Database.Conditions.CanCreateIndex(DefaultPkIndexName, TableName));
			}
		return this;
		}

	public ITableModeler SetPimaryKey(string name) {
		primaryKey = name;
		return this;
		}

	public override ITableModeler RemoveColumn(string name) {

		// While creating, removal is left to the base collection; otherwise a DROP COLUMN IF
		// EXISTS is queued.
		if(creation) return base.RemoveColumn(name);

		var cond = (Func<bool>)(() => Database.Conditions.CanDeleteColumn(TableName, name));
		var column = $"ALTER TABLE [{TableName}] DROP COLUMN IF EXISTS [{name}]";
		databaseModeler.UpgradeTable(TargetVersion, TableName, column, cond);

		return this;
	}

		public ITableModeler SetTextColumn(string name, int length = int.MaxValue, bool nullable = true, bool caseSensitive = false) {
		var cond = (Func<bool>)(() => Database.Conditions.CanUpdateColumn(TableName, name));
		// Length int.MaxValue maps to ColumnLength.Max; any other value is written as its digits,
		// so 200 yields nvarchar(200).
		var len = ColumnLength.Max;
		if(length != int.MaxValue) {
			len = length.ToString();
			}
		var column = $"ALTER TABLE [{TableName}] ALTER COLUMN [{name}] nvarchar({len})";
		if(caseSensitive) {
			column += " COLLATE Latin1_General_CS_AS";
			}
		column += nullable ? " NULL" : " NOT NULL";
		databaseModeler.UpgradeTable(TargetVersion, TableName, column, cond);
		return this;
		}

	public ITableModeler SetColumnDefault(string name, string defaults) {
		var cond = (Func<bool>)(() => Database.Conditions.CanUpdateColumn(TableName, name));

		// Adds an unnamed default constraint whose expression is the raw SQL in defaults, such as
		// 0 or getdate(); nothing is quoted.
		var column = $"ALTER TABLE [{TableName}] ADD DEFAULT({defaults}) FOR {name}";
		databaseModeler.UpgradeTable(TargetVersion, TableName, column, cond);
		return this;
		}

	public ITableModeler RenameColumn(string oldColumn, string newColumn) {
		// Runs only when the old column can be removed and the new name is free.
		var cond = (Func<bool>)(() => Database.Conditions.CanDeleteColumn(TableName, oldColumn) && Database.Conditions.CanCreateColumn(TableName, newColumn));

		var column = $"EXEC sp_rename '{TableName}.{oldColumn}', '{newColumn}', 'COLUMN'";
		databaseModeler.UpgradeTable(TargetVersion, TableName, column, cond);
		return this;
		}

	public ITableModeler RemoveColumnContraints(string columnName) {
		// During creation this call does nothing.
		if(!creation) {
			var cond = (Func<bool>)(() => Database.Conditions.CanUpdateColumn(TableName, columnName));
			// Defaults added without a name get generated names, so the script looks up the
			// column's default in sys.default_constraints joined on sys.columns and runs a dynamic
			// DROP CONSTRAINT with the name it finds.
			var col = $@"DECLARE @sql NVARCHAR(MAX)
                    SELECT TOP 1 @sql = N'alter table [{TableName}] drop constraint ['+dc.NAME+N']'
                    FROM sys.default_constraints dc JOIN sys.columns c ON c.default_object_id = dc.object_id  
                    WHERE dc.parent_object_id = OBJECT_ID('{TableName}')  AND c.name = N'{columnName}'
                    exec(@sql)";
			databaseModeler.UpgradeTable(TargetVersion, TableName, col, cond);
			}
		return this;
		}

	public void Drop() {
		var column = $"DROP TABLE IF EXISTS [{TableName}]";
		databaseModeler.UpgradeTable(TargetVersion, TableName, column,
					() => Database.Conditions.CanDeleteTable(TableName));
		}

	public ITableModeler RawCommand(string cmd, Func<bool> condition) {
		databaseModeler.UpgradeTable(TargetVersion, TableName, cmd, condition);
		return this;
		}

	/// <summary>
	/// values is inserted verbatim after SET, so "disabled = 0" gives UPDATE [T] SET disabled = 0.
	/// </summary>
	public ITableModeler RawUpdateCommand(string values, Func<bool> condition) =>
		RawCommand("UPDATE [" + TableName + "] SET " + values, condition);

	protected override ITableModeler AddColumnModel( ColumnModeler column) {
		if(creation) {
			return base.AddColumnModel(column);
			}
		// In upgrade mode the column is added at once through ALTER TABLE ADD with its rendered
		// definition, guarded by CanCreateColumn.
		var cond = (Func<bool>)(() => Database.Conditions.CanCreateColumn(TableName, column.Name));
		var sqlColumn = $"ALTER TABLE [{TableName}] ADD " + column.ToString(true);
		databaseModeler.UpgradeTable(TargetVersion, TableName, sqlColumn, cond);

		return this;
		}
	public override Task<IEnumerable<ModelingResult>> GetCommandsAsync() {
		var ret = new List<ModelingResult>(); ;
		// Emits nothing unless the table is being created and both the exec condition and
		// CanCreateTable pass at this point; upgrade statements were already queued by the other
		// methods.
		if(creation && ExecCondition() && Database.Conditions.CanCreateTable(TableName)) {
			var columns = GetColumnSpecs().Concat(constraints).ToList();
			// CLUSTERED unless AddColumnStore reserved the clustered slot for the columnstore
			// index.
			var type = columnStore ? "NONCLUSTERED" : "CLUSTERED";
			var pk = $"CONSTRAINT [{DefaultPkIndexName}] PRIMARY KEY {type} ([{PrimaryKey}])";
			columns.Add(pk);
			var sql = $"CREATE TABLE [{TableName}] ({string.Join(",\r\n", columns)})";
			ret.Add(CreateModel(sql, TableName));
			}
		return Task.FromResult<IEnumerable<ModelingResult>>(ret);
		}

	private void InitTemplate(TableTemplate template) {
		// Templates are cumulative through the enum's ordering: each >= test adds a level's
		// columns on top of the lower ones, so PersistentEntity also gets persistentId and id.
		if(template >= TableTemplate.Base) {
			AddIdentity("persistentId");
			AddGuid("id", false, "newsequentialid()");
			}
		if(template >= TableTemplate.PersistentEntity) {
			AddBool("builtIn", false, null);
			AddDate("createdDateTime", false, null);
			AddDate("lastModifiedDateTime", false, null);
			AddText("categories", int.MaxValue, true, null);
			}
		if(template >= TableTemplate.DirectoryObject) {
			AddName();
			AddText("description", int.MaxValue, true, null);
			AddBool("disabled", false, false);
			}
		// Only these two templates get objectType and jsonBlob.
		if(template == TableTemplate.PolyDirectoryObject || template == TableTemplate.TemplatePolyDirectoryObject) {
			_ = AddInheritance();
			}
		if(template >= TableTemplate.TemplateDirectoryObject) {
			AddVersioning();
			AddText("originalTemplate", int.MaxValue, true, null);
			}
		}

	private string GetColumnStoreCommand() =>
		$"CREATE CLUSTERED COLUMNSTORE INDEX [{DefaultColumnStoreName}] ON [{TableName}] WITH(COMPRESSION_DELAY = 0)";

	private string DefaultColumnStoreName =>
		"CCI_" + TableName;

	private string DefaultPkIndexName =>
		"PK_" + TableName;

	private string? primaryKey;
	private readonly bool creation;
	private readonly HashSet<string> constraints = new HashSet<string>();
	private bool columnStore = false;
	}
}
