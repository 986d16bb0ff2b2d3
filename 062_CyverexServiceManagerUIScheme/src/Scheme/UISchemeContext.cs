/*
 * Holds the state needed while building one UI scheme: the scheme path, the user principal, parent
 * and complex-component ids, the dotted model path, the nesting level and several mode flags.
 * GetId and GetContextId build component ids by passing a chosen prefix to a GetId extension.
 * CreateChildContext produces a new context for a nested part of the scheme: arguments that are
 * supplied override the current values, boolean flags are OR-ed, and the complex model path and
 * Level can grow.
 */
using System.Security.Claims;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Microsoft.Extensions.Primitives;
using System;


namespace Cyverex.ServiceManager.UIScheme.Scheme
{
    public class UISchemeContext : IUISchemeContext
    {
        private bool useFormAnnotations;

        /// <summary>
        /// TrimStart removes any leading run of '#' and '/' characters, so "#/defs/x" becomes
        /// "defs/x"; a null id throws NullReferenceException.
        /// </summary>
        private static string NormalizeSchemePath(string id)
        {
            return id.TrimStart('#', '/');
        }

        public UISchemeContext(
            string schemePath,
            ClaimsPrincipal principal, 
            bool isGraph, 
            string parentContextId = null,
            string parentComponentId = null,
            string complexComponentId = null,
            string complexPropertyName = null,
            string complexModelPath = null,
            string navigationPropertyName = null,
            string odataType = null,
            bool isTemplate = false,
            bool isNewObject = true,
            int level = 0,
            bool isNestedComplex = false,
            bool useFormAnnotations = false,
            string returnParameters = null,
            bool isWorkFlow = false)
        {
            SchemePath = NormalizeSchemePath(schemePath);
            Principal = principal;
            IsGraph = isGraph;
            ComplexPropertyName = complexPropertyName;
            // With no explicit model path, the complex property name alone serves as the path, so
            // a top-level complex context still has one.
            ComplexModelPath = complexModelPath ?? complexPropertyName;
            ODataType = odataType;
            ParentContextId = parentContextId;
            ParentComponentId = parentComponentId;
            ComplexComponentId = complexComponentId;
            NavigationPropertyName = navigationPropertyName;
            IsTemplate = isTemplate;
            IsNewObject = isNewObject;
            Level = level;
            IsNestedComplex = isNestedComplex;
            this.useFormAnnotations = useFormAnnotations;
            ReturnParameters = returnParameters;
            IsWorkflow = isWorkFlow;
        }

        public string ParentContextId { get; set; }
        public string ParentComponentId { get; }
        public string ComplexComponentId { get; }
        public string ComplexPropertyName { get; }
        public string ODataType { get; }
        public string SchemePath { get; set; }
        public ClaimsPrincipal Principal { get; }
        public bool IsGraph { get; set;}
        public bool IsTemplate { get;}
        public bool IsNewObject { get; }
        public bool IsNewScheme { get; set; }
        public int Level { get; set; }
        public string SingletonsMatchRegex { get; set; }

        public string GetId(params object[] id)
        {
            // A call with no id parts, or with a null array, cannot produce an id and throws.
            if (id == null || id.Length < 1)
            {
                throw new InvalidUISchemeException("Id not set");
            }

            if (IsTemplate)
            {
                // In a template context the last id part gets "_{0}" appended in place, so ("row")
                // becomes "row_{0}" and a null last part becomes "_{0}"; an array passed in by the
                // caller is changed too.
                id[id.Length - 1] = id[id.Length - 1]?.ToString() + "_{0}";
            }
            // The prefix comes from GetPrevId of the complex component id when one is set;
            // otherwise the parent component id is used, then the parent context id.
            var prevId = ComplexComponentId != null ? ComplexComponentId.GetPrevId() : ParentComponentId ?? ParentContextId;
            return prevId.GetId(id);
        }

        public string GetContextId(params object[] id)
        {
            // Unlike GetId, this uses only the parent context id and adds no template suffix.
            return ParentContextId.GetId(id);
        }

        public string ComplexModelPath { get; }
        public string NavigationPropertyName { get; }
        public bool IsNestedComplex { get; }
        public string ReturnParameters { get; }
        public bool IsWorkflow { get; set; }

        public bool UseFormAnnotations
        {
            get
            {
                // Because ForceUserGraphAnnotations is always false, the getter returns the stored
                // flag unchanged.
                return (useFormAnnotations && !ForceUserGraphAnnotations);
            }

            set
            {
                useFormAnnotations = value;
            }
        }

        bool ForceUserGraphAnnotations => false;

        public bool IsHttp { get; set; }

        public IUISchemeContext CreateChildContext(
            string schemePath = null,
            string parentContextId = null,
            string parentComponentId = null,
            string complexComponentId = null, 
            string complexPropertyName = null,
            string complexModelPath = null,
            string navigationPropertyName = null,
            string odataType = null,
            bool isTemplate = false,
            bool isNewObject = false,
            bool? isNestedComplex = null,
            bool useFormAnnotations = false,
            string returnParameters = null)
        {
            // The model path extends the given or current path with the new property name, e.g.
            // "address" plus "city" gives "address.city"; an empty or whitespace path gives just
            // "city".
            var cmp = complexModelPath ?? ComplexModelPath;
            if (complexPropertyName != null)
            {
                if (string.IsNullOrWhiteSpace(cmp))
                {
                    cmp = complexPropertyName;
                }
                else
                {
                    cmp = cmp + "." + complexPropertyName;
                }
            }
            // The child always inherits Principal, IsGraph and IsWorkflow. IsNewScheme, IsHttp and
            // SingletonsMatchRegex are not copied, so the child starts with their defaults.
            // Template, new-object and form-annotation flags stay true once they are set on the
            // parent. Level rises by one when this context has a complex property name that
            // differs from the argument, and a null argument counts as different: "a" with "b" or
            // with null gives Level+1, while "a" with "a" or a null parent name keeps Level.
            return new UISchemeContext(
                schemePath != null ? NormalizeSchemePath(schemePath) : SchemePath,
                Principal,
                IsGraph,
                parentContextId ?? ParentContextId,
                parentComponentId ?? ParentComponentId,
                complexComponentId ?? ComplexComponentId,
                complexPropertyName ?? ComplexPropertyName,
                cmp,
                navigationPropertyName ?? NavigationPropertyName,
                odataType ?? ODataType,
                IsTemplate || isTemplate,
                IsNewObject || isNewObject,
                ComplexPropertyName != null && ComplexPropertyName != complexPropertyName ? Level + 1 : Level, 
                isNestedComplex ?? IsNestedComplex,
                UseFormAnnotations || useFormAnnotations,
                returnParameters ?? ReturnParameters,
                IsWorkflow);
        }
    }
}
