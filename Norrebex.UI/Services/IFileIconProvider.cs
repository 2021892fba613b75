using System.Threading.Tasks;
using Avalonia.Media;

namespace Norrebex.UI.Services;

/// <summary>Resolves a file's shell icon for the task-attachment chips.</summary>
internal interface IFileIconProvider
{
    /// <summary>
    /// Returns the shell icon for a file, or null when none can be resolved.
    /// <paramref name="fileName"/> is the bare name (used only to derive the
    /// extension); <paramref name="path"/> is the on-disk path used to fetch
    /// the icon. <paramref name="pixelSize"/> is the requested square size.
    /// </summary>
    Task<IImage?> GetIconAsync(string fileName, string path, int pixelSize);
}
