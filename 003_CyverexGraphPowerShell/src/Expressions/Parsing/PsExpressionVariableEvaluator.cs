/*
 * Evaluates a member chain taken from a filter expression. The root name, without its $, goes to
 * the caller's delegate, and each following part is read as a property of the previous value.
 */
using System;
using System.Management.Automation;
using System.Reflection;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Model;

// ReSharper disable MergeConditionalExpression
// ReSharper disable RedundantStringFormatCall

namespace Cyverex.Graph.PowerShell.Expressions.Parsing
{
	internal sealed class PsExpressionVariableEvaluator
	{
		private readonly Func<string, object> _evaluateDelegate;

		internal PsExpressionVariableEvaluator(Func<string, object> evaluateDelegate)
		{
			ExceptionHelper.CheckArgumentNotNull(evaluateDelegate, "evaluateDelegate");

			_evaluateDelegate = evaluateDelegate;
		}

		public object EvaluateNativeExpression(PsNativeExpression nativeExpression)
		{
			ExceptionHelper.CheckArgumentNotNull(nativeExpression, "nativeExpression");

			var variableObject = _evaluateDelegate(nativeExpression.Alias);
			// Only the root value is unwrapped from PSObject; values reached through properties
			// are used as returned.
			var current = variableObject is PSObject psObject ? psObject.BaseObject : variableObject;

			while ((nativeExpression = nativeExpression.Property) != null)
			{
				current = GetPropertyValue(current, nativeExpression.Name);
			}

			return current;
		}

		private object GetPropertyValue(object targetObject, string propertyName)
		{
			ExceptionHelper.CheckArgumentNotNull(targetObject, "targetObject");

			// Resource values are read through ResourceAdapter. Other objects are read by
			// reflection on a public property with the exact name, and a missing property throws
			// ArgumentException. A null value partway through a chain fails the argument check.
			if (targetObject is Resource targetResource)
			{
				return ResourceAdapter.GetPropertyValue(targetResource, propertyName);
			}

			var currenctPropeerty = targetObject.GetType().GetProperty(propertyName);
			if (currenctPropeerty == null)
			{
				throw new ArgumentException($"Propery not found. Name: '{propertyName}'");
			}

			return currenctPropeerty.GetValue(targetObject, null);
		}
	}
}
