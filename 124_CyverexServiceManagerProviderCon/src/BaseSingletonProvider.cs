/*
 * Serves one fixed object under one path name. IsResponsible matches the first literal of a
 * request path against that name, ignoring case. GetAsync hands back either the held object's
 * Clone or a new object that holds only the selected attributes plus the held object's id. Every
 * other operation throws NotSupportedException unless a subclass overrides it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts;

public class BaseSingletonProvider(string name, singletonEntity instance) : ISingletonProvider {
    private readonly string name = name;
    private readonly GraphObject instance = instance;
    
    public virtual Task ExecuteAsync(ActionRequest request) {
        throw new NotSupportedException();
    }

    public virtual Task GetAsync(GetObjectRequest request) {
        if (instance == null)
            throw new NotSupportedException();
        GraphObject result = null;

        // Selecting nothing is treated like selecting everything, so both cases return the whole
        // object through Clone.
        if (request.Attributes.IsAllSelected || request.Attributes.IsNothingSelected) {
            result = instance.Clone();
        }
        else {
            result = new GraphObject(instance.Properties.Where(n => request.Attributes.IsSelected(n.Key))
                .ToDictionary(n => n.Key, n => n.Value));
            // The id is set from the held instance so the partial result keeps the held object's
            // id.
            result.SetId(instance.GetId());
        }
            
        request.SetResult(result);
        return Task.CompletedTask;
    }

    public virtual Task ModifyAsync(ModifyRequest request) {
        throw new NotSupportedException();
    }

    public virtual Task GetStreamAsync(GetEntityStreamRequest request) {
        throw new NotSupportedException();
    }

    public bool IsResponsible(Request request) {
        return request.Path.FirstLiteral.Equals(name, StringComparison.OrdinalIgnoreCase);
    }
}
