namespace BellaNiaTel;

/// <summary>
/// Picks a settings or parameter row's template by its EditorType: "comboeditor", "texteditor",
/// "emptyeditor" (the placeholder row of a collapsed group), anything else the label template.
/// </summary>
public class EditorTemplateSelector : DataTemplateSelector
{
    public DataTemplate LabelTemplate { get; set; }
    public DataTemplate ComboTemplate { get; set; }
    public DataTemplate TextTemplate { get; set; }
    public DataTemplate EmptyTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        var editorType = (item as DataItemDispRow)?.EditorType ?? (item as DeviceHeaderItem)?.EditorType;
        return editorType switch
        {
            "comboeditor" => ComboTemplate,
            "texteditor" => TextTemplate,
            "emptyeditor" => EmptyTemplate,
            _ => LabelTemplate,
        };
    }
}
