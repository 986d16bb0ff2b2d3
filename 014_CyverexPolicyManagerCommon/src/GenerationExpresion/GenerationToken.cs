using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common.GenerationExpresion
{
    /// <summary>
    /// A single token in a name-generation rule; the case and excluded-character settings come from
    /// BaseGenerationProperties.
    /// </summary>
    public class GenerationToken : BaseGenerationProperties
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenerationToken"/> class.
        /// </summary>
        public GenerationToken()
        {
        }
        /// <summary>
        /// Gets or sets the token operation
        /// </summary>
        public TokenOperation Operation { get; set; }

        /// <summary>
        /// Gets or sets the token condition
        /// </summary>
        public TokenCondition Condition { get; set; }

        /// <summary>
        /// Gets or sets the token append text condition
        /// </summary>
        public TokenCondition AppendTextCondition { get; set; }

        /// <summary>
        /// Gets or sets the property
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// Gets or sets the text
        /// </summary>
        public string Text { get; set; }


        /// <summary>
        /// Gets or sets the tail text
        /// </summary>
        public string TailText { get; set; }

        /// <summary>
        /// Gets or sets the value indicating if text should be appened before or after user property
        /// </summary>
        public bool AppendText { get; set; }

        /// <summary>
        /// Gets or sets the number of leftmost or rightmost property characters to be included in the result
        /// </summary>
        public int CharsNumber { get; set; }

        /// <summary>
        /// Gets or sets a list of possible properties for conditional value retrieving
        /// </summary>
        public List<string> PropertiesConditionList { get; set; }

        /// <summary>
        /// Gets or sets a list of possible properties for append text retrieving
        /// </summary>
        public List<string> AppendPropertiesConditionList { get; set; }

        /// <summary>
        /// Gets or sets a list of possible values for conditional value retrieving
        /// </summary>
        public string PropertyPossibleValues { get; set; }

        /// <summary>
        /// Gets or sets a list of possible values for conditional append text retrieving
        /// </summary>
        public string AppendPropertyPossibleValues { get; set; }

        /// <summary>
        /// Gets or sets the token type
        /// </summary>
        public TokenType Type { get; set; }
    }
}
