/*
 * Registers AutoMapper maps from annotation info types to the scheme contract types for
 * formatters, column render options, columns and icons, relying on AutoMapper's matching of member
 * names.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal class MappingProfile : Profile
{
    public MappingProfile()
    {
        CreateMap<FormattersInfo, Formatters>();
        CreateMap<ColumnRenderOptionsInfo, ColumnRenderOptions>();
        CreateMap<ColumnInfo, Column>();
        CreateMap<IconInfo, Cyverex.ServiceManager.JsonScheme.Contracts.Graphics.Icon>();
    }
}
