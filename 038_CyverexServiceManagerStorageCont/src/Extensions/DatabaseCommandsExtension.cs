namespace Cyverex.ServiceManager.Storage.Contracts.Extensions
{
    #region Usings Directives

    using Cyverex.ServiceManager.Storage.Contracts.SQL;

    #endregion

    /// <summary>
    /// Extension command for <see cref="IDatabaseCommands"/>
    /// </summary>
    public static class DatabaseCommandsExtension
    {
        /// <summary>
        /// Create a command for "dropping" the column in a table with all restrictions
        /// </summary>
        /// <param name="command"></param>
        /// <param name="table">Table where drop the column</param>
        /// <param name="column">Column to drop</param>
        /// <returns></returns>
        public static string CreateDropColumnCommand(this IDatabaseCommands command, string table, string column)
        {
            // Doubling "]" keeps the name inside its [ ] brackets, and doubling "'" is needed
            // because the bracketed name also sits inside the N'...' and exec('...') string
            // literals; for example, a]b'c becomes a]]b''c.
            var bracketedTable = table?.Replace("]", "]]").Replace("'", "''");
            // OBJECT_ID takes the name as a plain string literal, so only quotes are doubled here.
            var quotedTable = table?.Replace("'", "''");
            var bracketedColumn = column?.Replace("]", "]]").Replace("'", "''");
            var quotedColumn = column?.Replace("'", "''");

            // The default constraint must go before the column can be dropped. When the column has
            // none, @sql stays NULL and the first exec does nothing.
            return $@"DECLARE @sql NVARCHAR(MAX)
                    SELECT TOP 1 @sql = N'alter table [{bracketedTable}] drop constraint ['+dc.NAME+N']'
                    FROM sys.default_constraints dc
                    JOIN sys.columns c
                    ON c.default_object_id = dc.object_id  
                    WHERE dc.parent_object_id = OBJECT_ID('{quotedTable}') 
                    AND c.name = N'{quotedColumn}'

                    exec(@sql)

                    exec('ALTER TABLE [{bracketedTable}] drop column [{bracketedColumn}]')";
        }
    }
}
