using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик, обрабатывающий несколько обработчиков
/// </summary>
public class BatchHandler : Handler
{
	/// <inheritdoc />
	public BatchHandler() { }

	/// <inheritdoc />
	public BatchHandler(IEnumerable<Handler> handlers)
	{
		// Only this constructor rejects null; the parameterless one, used by serializers, leaves
		// Handlers null.
		Handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
	}

	/// <summary>
	/// Перечисление обработчиков
	/// </summary>
	public IEnumerable<Handler> Handlers { get; set; }
}
