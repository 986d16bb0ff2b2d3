/*
 * Declares one link type, a script dependsOn other scripts, joining Scripts rows by id on both
 * sides. It carries a fixed identifier and asks for unique indexes.
 */
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Scripting
{
    public sealed class ScriptingLinkDefintionBuilder : ILinkDefintionBuilder
    {
        /// <summary>
        /// A constant, so the link keeps the same identity every time the definitions are built.
        /// </summary>
        readonly Guid scriptDependsOnId = new Guid("eb94eae8-ebdf-4268-82c0-a046fcceb830");

        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            return new[]
            {
                new LinkDefinition
                {
                    Flags = LinkFlags.CreateUniqueIndexes,
                    LeftType = "Scripts",
                    LeftKey = "id",
                    Relation = "dependsOn",
                    RightType = "Scripts",
                    UniqueId = scriptDependsOnId,
                    RightKey = "id"
                }
            };
        }
    }
}
