/*
 * Data contract for an admin unit in the admin OData API: a keyed record with name, enabled state,
 * parent Id, plain and custom settings with their field definitions, creation and update stamps
 * with actors, web queries and a menu order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class adminUnit
    {
        /// <summary>
        /// The Key attribute makes Id the entity key, so it is the value used to address a single
        /// unit.
        /// </summary>
        [Key]
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public string ParentId { get; set; }
        public string Description { get; set; }

        public IEnumerable<idValuePair> Settings { get; set; }
        public IEnumerable<idValuePair> CustomSettings { get; set; }
        public IEnumerable<formSettingDefinition> CustomSettingDefinitions { get; set; }

        public string Tag { get; set; }

        public DateTimeOffset WhenUpdated { get; set; }
        public DateTimeOffset WhenCreated { get; set; }
        public actorInfo CreatedBy { get; set; }
        public actorInfo UpdatedBy { get; set; }

        public IQueryable<webQuery> WebQueries { get; set; }

        /// <summary>
        /// The unit's place in the menu.
        /// </summary>
        public int Order { get; set; }
    }
}
