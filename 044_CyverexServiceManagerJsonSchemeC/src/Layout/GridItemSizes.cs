/*
 * Holds one item's placement within a grid layout: four required integers plus optional nullable
 * limits and flags. GridLayout keeps arrays of these per screen width, and its + operator
 * concatenates them per width.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// This type is for setting each value in GridLayout Layout
/// </summary>
public class GridItemSizes
{
    public string? I { get; set; }
    [Required]
    public int X { get; set; }
    [Required]
    public int Y { get; set; }
    [Required]
    public int W { get; set; }
    [Required]
    public int H { get; set; }
    public int? MinW { get; set; }
    public int? MaxW { get; set; }
    public int? MinH { get; set; }
    public int? MaxH { get; set; }
    public bool? Static { get; set; }
    public bool? IsResizable { get; set; }
    public bool? IsDraggable { get; set; }
}
