/*
 * Finds and reads CSS report templates, which are .css files in a Templates folder whose full path
 * is resolved once in the constructor. Template names are file names without their extension.
 * ReadAsync replaces an empty name with the default template, builds the file path and reads the
 * file. It throws NotFoundException when no name can be found or the read returns null.
 * ValidateAsync just calls ReadAsync, so validation passes exactly when a read would.
 */
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Reporting.Html;

internal sealed class HtmlTemplates : IHtmlTemplates
{
    private readonly string templatesPath;
    private readonly IFileSystemService fileSystemService;

    public HtmlTemplates(IFileSystemService fileSystemService)
    {
        this.fileSystemService = fileSystemService;
        templatesPath = fileSystemService.GetFullPath("Templates");
    }

    [SuppressMessage("Usage", "CA2016:Forward the CancellationToken parameter to methods that take one", Justification = "<Pending>")]
    public async Task<string> GetDefaultNameAsync()
    {
        var items = await EnumAsync();
        // Prefers a template named "default" in any letter case. Otherwise it takes the first
        // listed name, or null when the folder has no templates.
        return items.FirstOrDefault(n => n.Equals("default", StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault();
    }

    public Task<IEnumerable<string>> EnumAsync()
    {
        // Extensions are stripped, so Default.css is listed as "Default".
        var items = fileSystemService.TryEnumFiles(templatesPath, "*.css").Select(n => Path.GetFileNameWithoutExtension(n)).ToArray();
        return Task.FromResult<IEnumerable<string>>(items);
    }

    public async Task ValidateAsync(string name)
    {
        _ = await ReadAsync(name);
    }

    [SuppressMessage("Usage", "CA2016:Forward the CancellationToken parameter to methods that take one", Justification = "<Pending>")]
    public async Task<string> ReadAsync(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            name = await GetDefaultNameAsync();
        }

        if (string.IsNullOrEmpty(name))
        {
            throw new NotFoundException(Errors.Reporting_TemplateNotFound, "Empty");
        }

        // A fully qualified name is used as given; any other name is taken relative to the
        // templates folder. Only names without an extension get .css, so "blue" reads
        // Templates/blue.css while "blue.txt" is read as is.
        var fileName = Path.IsPathFullyQualified(name) ? name : Path.Combine(templatesPath, name);
        if (!Path.HasExtension(fileName))
        {
            fileName = Path.ChangeExtension(fileName, ".css");
        }

        var content = await fileSystemService.TryReadTextAsync(fileName);
        if (content == null)
        {
            throw new NotFoundException(Errors.Reporting_TemplateNotFound, name);
        }

        return content;
    }
}
