namespace Mantenedores.Core.Dashboards;

/// <summary>Default dimension of a widget on the dashboard grid.</summary>
public enum WidgetSize { S, M, L }

/// <summary>Rendering of a widget's result.</summary>
public enum WidgetType { Number, Bar, Line, Pie, Top, Pivot, Map, Matrix }
