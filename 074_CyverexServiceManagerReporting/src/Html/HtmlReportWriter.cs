/*
 * Writes a report as one HTML document to a stream. InitializeAsync must run first: it turns the
 * HTML report configuration into a column layout, creates the value formatter, and writes the page
 * head, the header and footer tables, the column header row and any summary tables. Each
 * AddRowAsync or AddRowsAsync call then renders graph objects as table rows. An object can produce
 * several rows when expanded values multiply them, and detail tables follow its rows.
 * CompleteAsync closes the open table and the document, then disposes the writer. The row counter
 * and the last group key persist across calls, so row numbers and group headers depend on the
 * order objects arrive in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Reporting.Reports.Html;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using MoreLinq;

using ErrorResources = Cyverex.ServiceManager.Resources.Errors;
using MessageResources = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Reporting.Html
{
	[SuppressMessage( "Design", "CA1001:Types that own disposable fields should be disposable", Justification = "<Pending>" )]
	internal sealed partial class HtmlReportWriter : IReportWriter
	{
		private const string HtmlFormatterName = "html";

		private readonly ISchema schema;
		/// <summary>
		/// Resolved once in the constructor; BuildProperty compares element types against these by
		/// reference to set the severity, category and modified-property flags.
		/// </summary>
		private readonly IEdmType severityType;
		private readonly IEdmType categoryType;
		private readonly IEdmType modPropType;

		private readonly IHtmlTemplates templates;

		private readonly IQueryFactory queryFactory;
		private readonly IAnnotationHelper annotationHelper;
		private readonly IFactory<IHtmlFormatter> formatterFactory;
		private readonly IAnnotationLookup annotationLookup;
		private readonly IRequestService requestService;
		/// <summary>
		/// Null until InitializeAsync runs and again after Dispose; WriteFooterAsync checks for
		/// null, so a second CompleteAsync writes nothing.
		/// </summary>
		private TextWriter textWriter;

		/// <summary>
		/// Built by InitializeAsync; ToRows, the header writers and WriteGroupHeader all read
		/// column indexes and the column count from it.
		/// </summary>
		private HtmlLayout reportLayout;

		private IHtmlFormatter formatter;

		/// <summary>
		/// Number shown in the counter column. It increases for every rendered row, including rows
		/// multiplied out of expanded values, and is reset to 1 by each new group header.
		/// </summary>
		private int rowCounter = 1;
		/// <summary>
		/// Key of the group whose header was written last. A row whose group key equals this value
		/// gets no new header.
		/// </summary>
		private string lastGroupKey = "{FCF94927-B82D-4917-B23C-FC900B342343}";

		public HtmlReportWriter(
			ISchema schema,
			IHtmlTemplates templates,
			IAnnotationLookup annotationLookup,
			IRequestService requestService,
			IQueryFactory queryFactory,
			IFactory<IHtmlFormatter> formatterFactory,
			IAnnotationHelper annotationHelper
		)
		{
			this.schema = schema;
			this.templates = templates;
			this.annotationHelper = annotationHelper;
			this.annotationLookup = annotationLookup;
			this.formatterFactory = formatterFactory;
			this.queryFactory = queryFactory;
			this.requestService = requestService;

			// These three types are fetched up front so each built column can be classified
			// without further schema lookups.
			this.severityType = schema.GetEdmType( "cyverex.graph.severity" );
			this.modPropType = schema.GetEdmType( "cyverex.graph.modifiedProperty" );
			this.categoryType = schema.GetEdmType( "cyverex.graph.objectCategory" );
		}

		public Task InitializeAsync( Stream stream, ReportConfig config )
		{
			HtmlReportConfig htmlConfig = config as HtmlReportConfig;
			// Only the HTML configuration carries the layout settings, so any other ReportConfig
			// subtype fails here.
			EnsureThat.EnsureArg.IsNotNull( htmlConfig );

			// The writer is created without leaveOpen, so disposing it in CompleteAsync also
			// closes the caller's stream.
			this.textWriter = new StreamWriter( stream, Encoding.UTF8 );

			// The layout must exist before the formatter is used and before the header is written,
			// because the header depends on its column count and properties header.
			this.reportLayout = this.BuidLayout( htmlConfig );
			this.formatter = this.formatterFactory.CreateInstance( config );

			return this.WriteHeaderAsync();
		}

		public Task AddRowAsync( GraphObject item )
		{
			return this.textWriter.WriteLineAsync( this.ToRows( item ) );
		}

		public Task AddRowsAsync( IEnumerable<GraphObject> items )
		{
			// All objects are rendered in enumeration order and written in a single call, so the
			// row counter and group headers advance exactly as they would through repeated
			// AddRowAsync calls.
			return this.textWriter.WriteLineAsync( string.Join( Environment.NewLine, items.Select( a => this.ToRows( a ) ) ) );
		}

		public async Task CompleteAsync()
		{
			// The footer closes the table left open by WriteHeaderAsync; disposal follows it so
			// the closing markup is flushed to the stream.
			await this.WriteFooterAsync();

			this.Dispose();
		}

		public void Dispose()
		{
			this.textWriter?.Dispose();
			this.textWriter = null;
		}

		/// <summary>
		/// Renders one object as HTML. The main row is cloned once per expanded value, then detail
		/// tables, an optional group header and a trailing separator row are added. The result is
		/// the HtmlPart of all these rows.
		/// </summary>
		private string ToRows( GraphObject entity )
		{
			// Replaces separate added and removed property values with one combined modifiedValues
			// list when the layout selected such properties.
			entity = this.UpdateModifiedValues( entity );

			string[] mainRow = new string[this.reportLayout.ColumnCount];
			// The severity falls back to debug when absent; it is passed to every main cell so the
			// formatter can style the row.
			severity entitySeverity = entity.Get( "severity", severity.debug );

			foreach ( HtmlProperty column in reportLayout.Items.Where( c => c.Placement == ValuePlacement.Cell ) )
			{
				// The counter cell is left empty here and filled per output row below, because the
				// number differs for each row multiplied out of expanded values.
				if ( !column.Counter )
				{
					object rawValue = entity.Get( column.Name );
					string cellData = this.formatter.FormatMainCell( rawValue, entitySeverity, column );

					mainRow[ column.Index ] = cellData;
				}
			}

			List<string[]> rows = new List<string[]>
			{
				mainRow
			};

			// Each expanded column multiplies the rows built so far. For every item in a
			// collection, all current rows are cloned and their child cells filled from that item.
			// Example: one main row, then a collection of 3 items gives 3 rows, then a second
			// collection of 2 gives 6.
			foreach ( HtmlProperty column in reportLayout.Items.Where( c => c.Placement == ValuePlacement.Expanded && c.Children != null ) )
			{
				object rowValue = entity.Get( column.Name );

				if ( rowValue is IEnumerable<GraphObject> collection )
				{
					List<string[]> newExpanded = new List<string[]>();

					foreach ( GraphObject graphItem in collection )
					{
						// Cloning keeps each item's child cells separate; without it, all items
						// would write into the same arrays and only the last item would show.
						string[][] newRows =
							rows.Select( c => c.Clone() as string[] ).ToArray();

						newExpanded.AddRange( newRows );

						foreach ( HtmlProperty childCol in column.Children )
						{
							object childColValue = graphItem.Get( childCol.Name );

							newRows.ForEach( c => c[ childCol.Index ] = this.formatter.FormatCell( childColValue, childCol ) );
						}
					}

					rows = newExpanded;
				}
				else if ( rowValue is GraphObject graphItem )
				{
					List<string[]> newExpanded = new List<string[]>();

					string[][] newRows = rows.Select( c => c.Clone() as string[] ).ToArray();

					newExpanded.AddRange( newRows );

					foreach ( HtmlProperty childCol in column.Children )
					{
						object childColValue = graphItem.Get( childCol.Name );

						newRows.ForEach( c => c[ childCol.Index ] = this.formatter.FormatCell( childColValue, childCol ) );
					}

					rows = newExpanded;
				}
				else
				{
					// With no structured value, the child cells are still formatted from an empty
					// string so every row keeps its full set of cells.
					foreach ( HtmlProperty childCol in column.Children )
					{
						foreach ( string[] item in rows )
						{
							item[ childCol.Index ] = this.formatter.FormatCell( string.Empty, childCol );
						}
					}
				}
			}

			List<string> detailsData = new List<string>(); ;

			// All simple details properties share one name/value table, added before any nested
			// tables.
			HtmlProperty[] simpleStructureProps = reportLayout.Items.Where( c => c.Placement == ValuePlacement.Details && !c.Complex ).ToArray();
			if ( simpleStructureProps.Any() )
			{
				detailsData.Add( this.FormatDetails( simpleStructureProps, entity ) );
			}

			foreach ( HtmlProperty column in reportLayout.Items.Where( c => c.Placement == ValuePlacement.Details && c.Complex ) )
			{
				object cellData = entity.Get( column.Name );

				if ( cellData != null )
				{
					IEnumerable<GraphObject> collection = null;
					if ( cellData is IEnumerable<GraphObject> list )
					{
						collection = list;
					}
					else if ( cellData is GraphObject graphData )
					{
						// An empty single object is skipped entirely, so it produces no details
						// table.
						if ( graphData.IsEmpty() )
						{
							continue;
						}

						collection = new[] { graphData };
					}
					else
					{
						continue;
					}

					// Items whose property values are all null are dropped. When none remain, no
					// table is added for this column.
					collection = collection.Where( a => a.Properties.Values.Any( c => c != null ) );

					if ( collection.Any() )
					{
						// Modified-property items get their own before/after table. Any other
						// structured value is rendered as a nested table.
						IEnumerable<modifiedProperty> modProps = collection.OfType<modifiedProperty>();

						if ( modProps.Any() )
						{
							detailsData.Add( new ModifiedProperyTable( entity, modProps.ToArray(), this.formatter, this.schema, this.annotationLookup ) );
						}
						else
						{
							detailsData.Add( this.FormatNestedTable( column, collection ) );
						}
					}
				}
			}

			// The first counter column, if any, receives each row's number; without one, numbers
			// are still counted but not shown.
			HtmlProperty counterColumn = reportLayout.Items.FirstOrDefault( c => c.Counter );

			HtmlPart dataRows = new HtmlPart();
			// The group header, when due, comes before this object's rows so it also precedes the
			// first row of each new group.
			this.WriteGroupHeader( entity, dataRows );
			foreach ( string[] item in rows )
			{
				if ( counterColumn != null )
				{
					item[ counterColumn.Index ] = this.formatter.FormatCell( this.rowCounter, counterColumn, "major" );
				}

				// The counter is incremented before the style class is chosen, so the row numbered
				// 1 is styled "even", the row numbered 2 "odd", and so on.
				this.rowCounter++;

				string rowStyleClass = this.formatter.GetStyleClass( ( this.rowCounter % 2 ) == 0 ? "even" : "odd" );
				dataRows.Add( $"<tr{rowStyleClass}>{string.Join( string.Empty, item )}</tr>{Environment.NewLine}" );

				// Detail tables are repeated after every output row, so an object multiplied into
				// 3 rows shows its details 3 times.
				detailsData = detailsData.Where( a => !a.IsEmpty() ).ToList();
				if ( detailsData.Any() )
				{
					// Details are indented by up to three empty cells and span the remaining
					// columns. With 8 columns they get 3 blank cells and a span of 5; with 2
					// columns, 1 blank cell and a span of 1.
					int colSpan = Math.Min( this.reportLayout.ColumnCount - 1, 3 );

					foreach ( string detail in detailsData )
					{
						dataRows
							.BeginRow()
							.AddJoin(
								string.Empty,
								Enumerable.Repeat( HtmlHelper.EmptyData(), colSpan )
							)
							.AddData( detail, this.reportLayout.ColumnCount - colSpan, 1, "nopad" )
							.CloseRow();
					}
				}
			}

			// A separator row spanning the full width closes each object's block of rows.
			dataRows.Add( $"<tr><td{this.formatter.GetStyleClass( "rowsplit" )} colspan=\"{this.reportLayout.ColumnCount}\"></td></tr>" );

			return dataRows;
		}

		/// <summary>
		/// Combines the properties selected in the layout's modified set into a list of
		/// modifiedProperty entries, one per base name, each holding its removed and added values.
		/// Returns the object unchanged when nothing was selected.
		/// </summary>
		private GraphObject UpdateModifiedValues( GraphObject entity )
		{
			if ( !this.reportLayout.SelectedModifiedProps.Any() )
			{
				return entity;
			}

			// Works on a clone so the caller's object keeps its original properties; any existing
			// modifiedValues is removed so only the rebuilt list remains.
			entity = entity.Clone();
			entity.Remove( "modifiedValues" );

			IEnumerable<KeyValuePair<string, object>> modProps = entity.Properties.Where( a => this.reportLayout.SelectedModifiedProps.Contains( a.Key, StringComparer.OrdinalIgnoreCase ) );

			if ( modProps.Any() )
			{
				string objType = entity.GetNestedType() ?? entity.GetObjectType();

				List<modifiedProperty> modPropValue = new List<modifiedProperty>();

				foreach ( KeyValuePair<string, object> item in modProps )
				{
					// The added and removed variants of a property share one base name, so both
					// end up in the same entry.
					string objPropName = HistoryRecordProps.RemoveModifiedPostfix(item.Key);

					modifiedProperty modProp = modPropValue.FirstOrDefault( a => a.name.Equals( objPropName, StringComparison.OrdinalIgnoreCase ) );
					if ( modProp == null )
					{
						modProp = new modifiedProperty
						{
							name = objPropName,
							displayName = this.GetPropertyName( objType, objPropName )
						};

						modPropValue.Add( modProp );
					}

					if ( HistoryRecordProps.IsRemoved(item.Key) )
					{
						modProp.removed = item.Value;
					}
					else
					{
						modProp.added = item.Value;
					}
				}

				// The list is stored under modifiedValues, which matches the details column that
				// BuildLayout adds when modified properties are selected.
				entity.Set( "modifiedValues", modPropValue );
			}

			return entity;
		}

		/// <summary>
		/// Renders a structured details value. Reference-only collections become a single-column
		/// list. Complex columns are handed to DetailsTable. Any other column gets one header cell
		/// and one cell per child property.
		/// </summary>
		private string FormatNestedTable( HtmlProperty column, IEnumerable<GraphObject> collection )
		{
			List<string> eventLogData = new List<string>();

			string tableElement = this.formatter.GetStyleClass( "nested modprop" );
			eventLogData.Add( "<table" + tableElement + ">" );

			// When every item is only a reference, each item is formatted as a whole under the
			// column's own name rather than split into child cells.
			if ( collection.All( this.formatter.IsReferenceObject ) )
			{
				eventLogData.Add( $" <tr> <th{this.formatter.GetStyleClass( "nested", column.Class )}>{column.DisplayName}</th></tr>" );
				foreach ( GraphObject graphItem in collection )
				{
					eventLogData.Add( "<tr>" + this.formatter.FormatCell( graphItem, column, "nested" ) + "</tr>" );
				}
			}
			else
			{
				if ( column.Complex )
				{
					// This returns early, so the table markup collected so far is discarded in
					// favour of DetailsTable's output.
					return new DetailsTable( column, collection, this.formatter, this.schema, this.annotationLookup );
				}

				eventLogData.Add( $"<tr>{string.Join( string.Empty, column.Children.Select( c => $" <th{this.formatter.GetStyleClass( "nested", c.Class )}>{c.DisplayName}</th>" ) )}</tr>" );

				foreach ( GraphObject graphItem in collection )
				{
					string lineData = string.Join(
						string.Empty,
						column.Children.Select( c => this.formatter.FormatCell( graphItem.Get( c.Name ), c, "nested" ) )
					);

					eventLogData.Add( "<tr>" + lineData + "</tr>" );
				}
			}

			eventLogData.Add( "</table>" );

			return string.Join( Environment.NewLine, eventLogData );
		}

		private string FormatDetails( IEnumerable<HtmlProperty> props, GraphObject entity )
		{
			List<string> eventLogData = new List<string>();

			string tableElement = this.formatter.GetStyleClass( "nested modprop" );
			eventLogData.Add( "<table" + tableElement + ">" );

			eventLogData.Add( $"<tr><th{this.formatter.GetStyleClass( "nested", "propName" )}>Name</th><th{this.formatter.GetStyleClass( "nested", "propValues" )}>Value</th></tr>" );

			foreach ( HtmlProperty column in props )
			{
				// The name cell shows the raw property name, not its display name, and is
				// formatted without column settings.
				string nameCell = this.formatter.FormatCell( column.Name, null, "nested" );
				string valueCell = this.formatter.FormatCell( entity.Get( column.Name ), column, "nested" );

				eventLogData.Add( "<tr>" + nameCell + valueCell + "</tr>" );
			}

			eventLogData.Add( "</table>" );

			return string.Join( Environment.NewLine, eventLogData );
		}

		/// <summary>
		/// Turns the configuration into the report layout. Columns come from the query selection in
		/// order, after a leading "#" column at index 0. Modified-property handling, the column
		/// count, grouping and summaries are settled next. The severity column is moved and the
		/// properties header built last, because both depend on the final indexes.
		/// </summary>
		private HtmlLayout BuidLayout( HtmlReportConfig config )
		{
			EnsureThat.EnsureArg.IsNotNull( config.Query );
			EnsureThat.EnsureArg.IsNotNull( config.ObjectType );

			IEdmEntityType graphObjectType = this.schema.GetEntityType( config.ObjectType );

			if ( graphObjectType == null )
			{
				// An object type unknown to the schema yields no layout.
				return null;
			}

			int index = 0;

			List<HtmlProperty> htmlProperties = new List<HtmlProperty>
			{
				new HtmlProperty
				{
					DisplayName = "#",
					Index = index++
				}
			};

			HashSet<string> modifedProps = new HashSet<string>();

			// AddRange enumerates the selection immediately and in order, so the shared index
			// gives cell columns consecutive positions after the "#" column; unknown properties
			// return null and are dropped.
			htmlProperties.AddRange(
				config.Query.Selection
					.Select( p => this.AllocateColumn( config, graphObjectType, p, modifedProps, ref index ) )
					.Where( c => c != null )
			);

			// Selected modified properties in the details area are shown through one
			// modifiedValues details column. When the selection already has a modifiedProperty
			// collection column, the set is cleared so UpdateModifiedValues leaves objects alone.
			if ( modifedProps.Any() )
			{
				if ( !htmlProperties.Any( a => a.ModPropsCollection ) )
				{
					htmlProperties.Add( this.BuildProperty( "modifiedValues", this.modPropType, ValuePlacement.Details, config.ObjectType, ref index ) );
				}
				else
				{
					modifedProps.Clear();
				}
			}

			// Only the "#" column remains, so no selected property produced a column.
			if ( htmlProperties.Count == 1 )
			{
				throw new BadRequestException( ErrorResources.Reporting_EmptyReportRequested );
			}

			// Details columns take no table cells. A cell or non-structured column counts 1, an
			// expanded structured column counts its children. Example: "#", two cells and an
			// expanded column with 3 children give 6.
			int columnCount = htmlProperties.Where( c => c.Placement != ValuePlacement.Details )
				.Sum( c => c.Placement == ValuePlacement.Cell ? 1 : c.Complex ? c.Children.Count : 1 );

			HtmlLayout result = new HtmlLayout
			{
				Items = htmlProperties,
				ColumnCount = columnCount,
				Counter = htmlProperties.FirstOrDefault( c => c.Counter ),
				Config = config,
				SelectedModifiedProps = modifedProps,
				Group = this.BuidGroup( config ),
				Summary = this.BuidSummary( config )
			};

			this.HandleSeverityColumn( result.Items );

			// Built after HandleSeverityColumn so the header order and merged spans match the
			// moved indexes.
			result.PropertiesHeader = BuildPropertiesHeader( result );

			return result;
		}

		/// <summary>
		/// Chooses the placement for one selected property and builds its column, or returns null
		/// when the name is neither a schema property, nor a modified-value name, nor a grid column
		/// annotated on the entity type.
		/// </summary>
		private HtmlProperty AllocateColumn( HtmlReportConfig config, IEdmEntityType entityType, string propName, HashSet<string> modifedProps, ref int index )
		{
			const ValuePlacement defaultPlacement = ValuePlacement.Cell;
			ValuePlacement placement = defaultPlacement;

			// A property listed as both expanded and details is treated as expanded.
			if ( config.ExpandedProperties?.Contains( propName, StringComparer.OrdinalIgnoreCase ) == true )
			{
				placement = ValuePlacement.Expanded;
			}
			else if ( config.DetailsProperties?.Contains( propName, StringComparer.OrdinalIgnoreCase ) == true )
			{
				placement = ValuePlacement.Details;
			}

			IEdmProperty prop = this.schema.GetProperty( entityType, propName );
			if ( prop == null )
			{
				// Modified-value names are not schema properties. In the details area they are
				// only recorded in the set and then still pass through the annotation lookup
				// below; elsewhere they become a plain cell.
				if ( HistoryRecordProps.IsRemoved(propName) || HistoryRecordProps.IsAdded(propName) )
				{
					if ( placement == ValuePlacement.Details )
					{
						modifedProps.Add( propName );
					}
					else
					{
						return new HtmlProperty()
						{
							Name = propName,
							DisplayName = this.GetPropertyName( null, propName ),
							Index = index++,
							Placement = ValuePlacement.Cell,
						};
					}
				}

				// Columns declared in the type's grid-column annotation can be selected even
				// without a schema property; the annotation's displayName is preferred as the
				// header.
				IEnumerable<GraphObject> additional = this.annotationHelper.GetTypeAnnotation<IEnumerable<GraphObject>>( entityType.FullTypeName(), ShortTerms.GridColumns );
				GraphObject propAnnotation = additional?.FirstOrDefault( a => a.GetName().Is( propName ) );
				if ( propAnnotation != null )
				{
					return new HtmlProperty()
					{
						Name = propName,
						DisplayName = propAnnotation.Get<string>( "displayName" ) ?? this.GetPropertyName( null, propName ),
						ObjectType = config.ObjectType,
						Index = placement == ValuePlacement.Cell ? index++ : -1,
						Placement = placement,
						VisibleOnUI = true,
					};
				}

				return null;
			}

			return this.BuildProperty( prop.Name, prop.Type.Definition, placement, config.ObjectType, ref index );
		}

		/// <summary>
		/// Builds one column of the given type. A cell takes the next index; an expanded structured
		/// column gives each of its children an index instead; details columns take none. A
		/// structured column gets its visible structural properties as children.
		/// </summary>
		private HtmlProperty BuildProperty( string name, IEdmType type, ValuePlacement placement, string objectType, ref int index )
		{
			// For collections the element type decides how the column is classified; a null type
			// leaves every type-based flag false.
			IEdmType elementType = type?.AsElementType();
			IEdmStructuredType structured = elementType as IEdmStructuredType;

			// Only a structured value can be spread over child cells.
			if ( ( placement == ValuePlacement.Expanded ) && ( structured == null ) )
			{
				placement = ValuePlacement.Cell;
			}

			HtmlProperty result = new HtmlProperty
			{
				Name = name,
				DisplayName = this.GetPropertyName( objectType, name ),
				ObjectType = objectType,
				Index = placement == ValuePlacement.Cell ? index++ : -1,
				Placement = placement,
				Complex = structured != null,
				IsSeverity = ( elementType != null ) && ( elementType == this.severityType ),
				IsCategories = ( elementType != null ) && ( elementType == this.categoryType ),
				ModPropsCollection = ( structured != null ) && ( structured == this.modPropType ),
				IsHtmlFormatter = this.annotationLookup.GetPropertyFormatter( objectType, name ) == HtmlFormatterName,
				VisibleOnUI = this.IsVisible( objectType, name ),
				ShowAsParent = this.GetShowAsParent( objectType, name ),
				NullValueDecorator = this.annotationLookup.GetNullDecorator( objectType, name ),
			};

			if ( type != null )
			{
				result.Type = type;
			}

			if ( elementType?.TypeKind == EdmTypeKind.Enum )
			{
				result.PossibleValues = this.annotationLookup.GetPossibleValues( objectType, name );
			}

			// Cell columns get no children. Because children are always built as cells, the
			// recursion stops after one level.
			if ( ( structured != null ) && ( placement != ValuePlacement.Cell ) )
			{
				string childType = structured.FullTypeName();
				int detailsIndex = -1;

				result.Children = new List<HtmlProperty>();
				foreach ( IEdmProperty child in this.schema.GetProperties( structured )
					.Where( p => p.PropertyKind == EdmPropertyKind.Structural && !this.annotationLookup.IsHidden( structured, p.Name ) ) )
				{
					// Children of an expanded column are cells of the row; children of a details
					// column only label the nested table.
					HtmlProperty childProperty = placement == ValuePlacement.Expanded
						? this.BuildProperty( child.Name, child.Type.Definition, ValuePlacement.Cell, childType, ref index )
						: this.BuildProperty( child.Name, child.Type.Definition, ValuePlacement.Cell, childType, ref detailsIndex );

					result.Children.Add( childProperty );
				}
			}

			return result;
		}

		/// <summary>
		/// Moves the severity column to the first value position, just after "#" when present, and
		/// merges it with the next column. Without a usable severity column, the first value column
		/// is marked as the main column.
		/// </summary>
		private void HandleSeverityColumn( List<HtmlProperty> columns )
		{
			int firstValueIdx = columns.FirstOrDefault()?.DisplayName == "#" ? 1 : 0;

			HtmlProperty severityColumn = columns.FirstOrDefault( a => a.IsSeverity );
			if ( severityColumn != null )
			{
				// Columns between the first value position and the old severity position move
				// right by one. Example: #0, a1, b2, severity3 become #0, severity1, a2, b3.
				// Details columns keep index -1.
				if ( severityColumn.Index != firstValueIdx )
				{
					int tmpIdx = severityColumn.Index;
					columns.ForEach( a =>
					{
						// The counter, when present, is never shifted.
						if ( ( a.Index >= firstValueIdx ) && ( a.Index < tmpIdx ) )
						{
							a.Index++;
						}
					} );

					severityColumn.Index = firstValueIdx;
				}

				// The column right after severity is marked main and merged. The properties header
				// then skips the severity header and gives this column a span of 2.
				HtmlProperty nextColumn = columns.FirstOrDefault( a => a.Index == ( severityColumn.Index + 1 ) );
				if ( nextColumn != null )
				{
					nextColumn.IsSeverityMerged = true;
					nextColumn.Main = true;
				}
				else
				{
					// With no following column, nothing can be merged, so the column is treated as
					// a normal value and the first value column becomes main below.
					severityColumn.IsSeverity = false;
				}
			}

			if ( ( severityColumn == null ) || !severityColumn.IsSeverity )
			{
				HtmlProperty firstValueColumn = columns.FirstOrDefault( a => a.Index == firstValueIdx );
				if ( firstValueColumn != null )
				{
					firstValueColumn.Main = true;
				}
			}
		}

		/// <summary>
		/// Writes the document start. It opens an outer table whose thead and tfoot hold the header
		/// and footer tables and which stays open until WriteFooterAsync. The report name row, the
		/// properties header (only when ungrouped) and any summary tables follow.
		/// </summary>
		private async Task WriteHeaderAsync()
		{
			string headerTemplate = await this.templates.ReadAsync( this.reportLayout.Config.Template );
			// The report name comes from configuration and is HTML-encoded before it goes into the
			// header, footer and title row.
			string encodedName = WebUtility.HtmlEncode( this.reportLayout.Config.Name );

			HtmlPart reportHeader = new HtmlPart()
				.BeginTable( "header" )
					.BeginRow()
						.AddData( MessageResources.Reporting_DefaultHeader, 1, 1 )
						.AddData( this.formatter.FormatValue( this.reportLayout.Config.CreationDateTime, null ), 1, 1, "date" )
					.CloseRow()
				.CloseTable();

			HtmlPart reportFooter = new HtmlPart()
				.BeginTable( "footer" )
					.BeginRow()
						.AddData( "Daltator | " + encodedName, 1, 1 )
					.CloseRow()
				.CloseTable();

			string reportName = HtmlHelper.AddDiv( encodedName, "description" );

			string itemData = string.Join(
				Environment.NewLine,
				new[]
				{
					"<html><head>" + headerTemplate + "</head><body>",
					reportHeader,
					$"<table><thead><tr><td colspan=\"{this.reportLayout.ColumnCount}\">{reportHeader}</td></tr></thead><tfoot><tr><td colspan=\"{this.reportLayout.ColumnCount}\">{reportFooter}</td></tr></tfoot>",
					$"<tr><th class=\"xx\" colspan=\"{this.reportLayout.ColumnCount}\">{reportName}</th></tr>",
				}
			);

			// Grouped reports omit the column header here; WriteGroupHeader writes it under each
			// group header instead.
			if ( this.reportLayout.Group == null )
			{
				itemData = string.Join(
					Environment.NewLine,
					new[]
					{
						itemData,
						this.reportLayout.PropertiesHeader
					}
				);
			}

			await this.textWriter.WriteLineAsync( itemData );

			// Summary tables are written after the header inside the open outer table, before any
			// data rows.
			if ( this.reportLayout.Summary?.Any() == true )
			{
				await this.WriteSummaryAsync();
			}
		}

		private async Task WriteSummaryAsync()
		{
			foreach ( HtmlReportSummary summaryEntry in this.reportLayout.Summary )
			{
				List<string> properties = summaryEntry.Properties.Select( a => a.Name ).ToList();

				// Each summary runs its own query through the request service, asking only for the
				// property names its columns need.
				string path = summaryEntry.Config.QueryOptions.Path.ToString( true );
				IEnumerable<QueryOption> queryOptions = summaryEntry.Config.QueryOptions.Build();

				var entries = await this.requestService
					.SearchAllAsync(
						path,
						properties,
						queryOptions
					);

				SummaryTable summaryTable = new SummaryTable( entries, summaryEntry, this.reportLayout, this.formatter );

				await this.textWriter.WriteLineAsync( summaryTable.ToString() );
			}
		}

		private async Task WriteFooterAsync()
		{
			if ( this.textWriter != null )
			{
				// The leading closing tag ends the outer table opened in WriteHeaderAsync.
				string itemData = "</table>"
				+ "<table class=\"footer\"><tr><td style=\"width: 100%;font-weight: bold\">Daltator | " + WebUtility.HtmlEncode( this.reportLayout.Config.Name ) + "</td></tr></table>"
				+ "</body></html>";

				await this.textWriter.WriteLineAsync( itemData );
			}
		}

		/// <summary>
		/// Uses the type's annotated display name when the type is given and has one. Otherwise the
		/// name, without any added or removed postfix, is beautified and the added or removed label
		/// is appended.
		/// </summary>
		private string GetPropertyName( string type, string name )
		{
			if ( !string.IsNullOrEmpty( type ) )
			{
				string localCaption = this.annotationHelper.GetDisplayName( type, name );
				if ( !string.IsNullOrEmpty( localCaption ) )
				{
					return localCaption;
				}
			}

			string propName = DisplayNameHelper.Beautify( HistoryRecordProps.RemoveModifiedPostfix(name), false );

			if ( HistoryRecordProps.IsAdded(name) )
			{
				return propName + " " + MessageResources.Reporting_AddedValues;
			}

			if ( HistoryRecordProps.IsRemoved(name) )
			{
				return propName + " " + MessageResources.Reporting_RemovedValues;
			}

			return propName;
		}

		/// <summary>
		/// A property is visible when either its form or its grid position annotation is positive;
		/// a missing annotation counts as 0.
		/// </summary>
		private bool IsVisible( string type, string name )
		{
			if ( type.IsEmpty() || name.IsEmpty() )
			{
				return false;
			}

			if ( ( this.annotationHelper.GetIntAnnotation( type, name, ShortTerms.PropertiesFormPosition ) ?? 0 ) > 0 )
			{
				return true;
			}

			return ( this.annotationHelper.GetIntAnnotation( type, name, ShortTerms.GridColumnPosition ) ?? 0 ) > 0;
		}

		private bool GetShowAsParent( string type, string name )
		{
			if ( type.IsEmpty() || name.IsEmpty() )
			{
				return false;
			}

			return this.annotationHelper.GetBooleanAnnotation( type, name, ShortTerms.ShowAsParentProperty ) == true;
		}

		/// <summary>
		/// Writes a group header and the properties header whenever the group key changes, and
		/// restarts the row counter. Rows of one group must arrive consecutively; otherwise the
		/// header repeats each time the key comes back.
		/// </summary>
		private void WriteGroupHeader( GraphObject entity, HtmlPart html )
		{
			if ( this.reportLayout.Group == null )
			{
				return;
			}

			GraphObject objProps = entity;
			string groupKey = null;

			object parentProps = entity.Get( this.reportLayout.Group.GroupBy );
			// With a group key, the group-by value must be a nested object. Its key property
			// identifies the group and its properties fill the header. Without one, the value's
			// text is the key and the header uses the row object.
			if ( this.reportLayout.Group.GroupKey != null )
			{
				if ( parentProps is GraphObject graphObject )
				{
					objProps = graphObject;
					groupKey = graphObject.Get( this.reportLayout.Group.GroupKey )?.ToString();
				}
			}
			else
			{
				groupKey = parentProps?.ToString();
			}

			// A missing key writes no header, so such rows continue under the previous group.
			if ( ( groupKey == null ) || ( groupKey == this.lastGroupKey ) )
			{
				return;
			}

			GroupHeader groupHeader = new GroupHeader( objProps, this.reportLayout, this.formatter );
			html.Add( groupHeader.ToString() );
			html.Add( this.reportLayout.PropertiesHeader );

			this.lastGroupKey = groupKey;
			this.rowCounter = 1;
		}

		/// <summary>
		/// Builds the column header row from non-details columns, with expanded structured columns
		/// replaced by their children. Severity headers are skipped and a merged column spans 2
		/// cells. Grouped reports use a different class.
		/// </summary>
		private static string BuildPropertiesHeader( HtmlLayout layout )
		{
			string propHdrStyle = layout.Group != null ? "grouppedColumns" : "genericColumns";

			List<HtmlProperty> columns = layout.Items;

			HtmlPart propsHeader = new HtmlPart()
				.BeginRow();
			columns
				.Where( c => c.Placement != ValuePlacement.Details )
				.SelectMany( p =>
				{
					if ( p.Complex && ( p.Placement == ValuePlacement.Expanded ) )
					{
						return p.Children.Select( c => c );
					}

					return new[] { p };
				} )
				.ForEach( p =>
				{
					if ( p.IsSeverity )
					{
						return;
					}

					int colSpan = p.IsSeverityMerged ? 2 : 1;

					string htmlClass = propHdrStyle;
					if ( p.Counter )
					{
						htmlClass += " counter";
					}

					propsHeader.AddHeader( p.DisplayName, colSpan, 1, htmlClass );
				} );

			return propsHeader.CloseRow();
		}

		private HtmlReportGroup BuidGroup( HtmlReportConfig config )
		{
			// An empty group-by setting means the report is not grouped.
			if ( config.GroupBy.IsEmpty() )
			{
				return null;
			}

			HtmlReportGroup result = new HtmlReportGroup
			{
				GroupBy = config.GroupBy,
				GroupKey = config.GroupKey
			};

			int groupPropIdx = 0;
			// Header properties are used only when a group key is set, the group property is an
			// entity type and header properties are listed. Otherwise the group header shows only
			// the group-by property itself.
			if ( ( config.GroupKey != null )
				&& ( config.GroupProperty?.Type.Definition is IEdmEntityType groupPropertyEdmType )
				&& ( config.GroupHeaderProperties?.Any() == true )
			)
			{
				foreach ( string headerPropName in config.GroupHeaderProperties )
				{
					string objType = groupPropertyEdmType.FullTypeName();

					IEdmProperty headerEdmProp = this.schema.GetProperty( groupPropertyEdmType, headerPropName );
					// A property not found on the group type is searched across the type
					// hierarchy. Its declaring type is then used for annotations such as the
					// display name.
					if ( headerEdmProp == null )
					{
						headerEdmProp = this.schema
							.GetTypeHierarchy( groupPropertyEdmType, true )
							.Select( d => this.schema.GetProperty( d, headerPropName ) )
							.Where( a => a != null )
							.FirstOrDefault();

						if ( headerEdmProp != null )
						{
							objType = headerEdmProp.DeclaringType.FullTypeName();
						}
					}

					HtmlProperty headerProperty = this.BuildProperty( headerPropName, headerEdmProp?.Type?.Definition, ValuePlacement.Cell, objType, ref groupPropIdx );
					if ( headerProperty != null )
					{
						// In the group header, severity is shown as an icon with its text.
						if ( headerProperty.IsSeverity )
						{
							headerProperty.IsIconWithText = true;
						}

						result.Items.Add( headerProperty );
					}
				}
			}
			else
			{
				IEdmProperty propType = this.schema.GetProperty(
					this.schema.GetStructuredType( config.ObjectType ),
					config.GroupBy
				);
				HtmlProperty groupProperty = this.BuildProperty( config.GroupBy, propType?.Type?.Definition, ValuePlacement.Cell, config.ObjectType, ref groupPropIdx );
				if ( groupProperty != null )
				{
					result.Items.Add( groupProperty );
				}
			}

			// With no header columns, the report is treated as ungrouped.
			if ( !result.Items.Any() )
			{
				return null;
			}

			return result;
		}

		/// <summary>
		/// Builds one column set per configured summary, resolving each property like the group
		/// header does and giving the columns their own indexes from 0. The list is empty when no
		/// summaries are configured.
		/// </summary>
		private List<HtmlReportSummary> BuidSummary( HtmlReportConfig config )
		{
			List<HtmlReportSummary> result = new List<HtmlReportSummary>();

			if ( ( config.Summary == null ) || !config.Summary.Any() )
			{
				return result;
			}

			foreach ( HtmlSummaryEntry summaryEntry in config.Summary )
			{
				HtmlReportSummary summary = new HtmlReportSummary
				{
					Config = summaryEntry
				};

				IEdmEntityType entityType = summaryEntry.QueryOptions?.EntityType;
				IEnumerable<string> summaryProps = summaryEntry.Properties;

				// When a severity icon is requested and severity is not selected, it is added as
				// the first column so HandleSeverityColumn can merge it below.
				if ( summaryEntry.AddSeverityIcon )
				{
					if ( !summaryEntry.Properties.Any( a => a.Is( "severity" ) ) )
					{
						summaryProps = summaryProps.Prepend( "severity" );
					}
				}

				int summaryPropIdx = 0;
				foreach ( string propName in summaryProps )
				{
					string objType = entityType.FullTypeName();
					IEdmProperty headerEdmProp = this.schema.GetProperty( entityType, propName );

					if ( headerEdmProp == null )
					{
						headerEdmProp = this.schema
							.GetTypeHierarchy( entityType, true )
							.Select( d => this.schema.GetProperty( d, propName ) )
							.Where( a => a != null )
							.FirstOrDefault();

						if ( headerEdmProp != null )
						{
							objType = headerEdmProp.DeclaringType.FullTypeName();
						}
					}

					IEdmType propType = headerEdmProp?.Type?.Definition;

					// A name that is not a property but matches the aggregation's count alias is
					// typed as Int32, so the count is formatted as a number.
					if ( ( propType == null ) && ( summaryEntry.QueryOptions.Apply != null ) )
					{
						if ( summaryEntry.QueryOptions.Apply.CountAlias.Is( propName ) )
						{
							propType = EdmCoreModel.Instance.GetPrimitiveType( EdmPrimitiveTypeKind.Int32 );
						}
					}

					HtmlProperty htmlProperty = this.BuildProperty( propName, propType, ValuePlacement.Cell, objType, ref summaryPropIdx );

					if ( htmlProperty != null )
					{
						// Without a requested icon, a selected severity is rendered as icon with
						// text in its own column.
						if ( htmlProperty.IsSeverity && !summaryEntry.AddSeverityIcon )
						{
							htmlProperty.IsIconWithText = true;
						}

						summary.Properties.Add( htmlProperty );
					}
				}

				if ( summaryEntry.AddSeverityIcon )
				{
					// No "#" column exists here, so severity moves to index 0 and merges with the
					// column that follows it.
					this.HandleSeverityColumn( summary.Properties );
				}

				result.Add( summary );
			}

			return result;
		}
	}
}
