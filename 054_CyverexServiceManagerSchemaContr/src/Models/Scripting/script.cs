using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Scripting
{
    /// <summary>
    /// Represents a script
    /// </summary>
    public class script : entity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="script"/> class.
        /// </summary>
        public script()
        {
            // A script is an entity, so it is stored and addressed in its own right.
            objectType = "cyverex.graph.script";
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [Required]
        public string name
        {
            // The name is required for validation.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [System.ComponentModel.DataAnnotations.Range(0, int.MaxValue)]
        public int version
        {
            // The range attribute rejects negative versions during data-annotation validation.
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        /// <value>
        /// The body.
        /// </value>
        public string body
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the created date time.
        /// </summary>
        /// <value>
        /// The created date time.
        /// </value>
        [System]
        [DefaultSet]
        [Generated(Option = GeneratedOption.Insert)]
        public DateTime CreatedDateTime
        {
            // Generated on insert only, so the creation time is set once and not changed by
            // updates.
            get { return GetMember<DateTime>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the last modified date time.
        /// </summary>
        /// <value>
        /// The last modified date time.
        /// </value>
        [System]
        [DefaultSet]
        [Generated(Option = GeneratedOption.Insert | GeneratedOption.Update)]
        public DateTime lastModifiedDateTime
        {
            // Generated on both insert and update, so it reflects the latest write.
            get { return GetMember<DateTime>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>
        /// The template.
        /// </value>
        [System]
        public string templateId
        {
            // The template identifier is a system member.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the dependencies.
        /// </summary>
        /// <value>
        /// The dependencies.
        /// </value>
        public script[] dependsOn
        {
            // Dependencies are full script objects rather than identifiers, and nothing here
            // prevents a cycle.
            get { return GetMember<script[]>(); }
            set { SetMember(value); }
        }
    }
}
