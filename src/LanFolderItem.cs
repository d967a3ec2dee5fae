/*
 * Carries one shared folder's name, local path, description and UNC path from share listing to
 * display.
 */
using System.Windows.Forms;

internal sealed class LanFolderItem
{
    public string ShareName { get; set; }
    public string LocalPath { get; set; }
    public string Description { get; set; }
    public string UncPath { get; set; }
}
