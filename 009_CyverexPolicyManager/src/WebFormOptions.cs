namespace Cyverex.PolicyManager
{
    /// <summary>
    /// A web form's dialog options (WebFormDefinition.DilaogOptions, JSON): the operation the form makes ("Modify" for
    /// an existing object) and the properties, comma separated, that keep their read-only and hidden values.
    /// </summary>
    public class WebFormOptions
    {
        public string Operation { get; set; }

        public string ExcludedFromBaseAccessCheck { get; set; }
    }
}
