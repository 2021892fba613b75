namespace Norrebex.UI.Views;

/// <summary>
/// The page side of dropping files on a web view: the dropped files are read in the page and
/// posted as one <c>files-dropped</c> message (<see cref="TaskFileDrop.ParseFiles"/> reads it).
/// </summary>
internal static class FileDropScript
{
    /// <summary>
    /// With <paramref name="includeImages"/> every file is posted (a read-only page has no other
    /// use for them); without it images are left to the page, as the note editor puts them inline.
    /// While files are dragged over, the page is outlined in <c>--file-drop-color</c>.
    /// </summary>
    internal static string PageScript(bool includeImages) => $$"""
<script>
(function () {
  var all = {{(includeImages ? "true" : "false")}}, depth = 0, root = document.documentElement;
  function hasFiles(e) { return e.dataTransfer && Array.prototype.indexOf.call(e.dataTransfer.types || [], 'Files') >= 0; }
  function done() { depth = 0; root.classList.remove('nb-file-drop'); }
  document.addEventListener('dragenter', function (e) { if (!hasFiles(e)) return; e.preventDefault(); depth++; root.classList.add('nb-file-drop'); });
  document.addEventListener('dragleave', function (e) { if (hasFiles(e) && --depth <= 0) done(); });
  document.addEventListener('dragover', function (e) { if (!hasFiles(e)) return; e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; });
  function read(f) {
    return new Promise(function (ok) {
      var r = new FileReader();
      r.onload = function () { var s = String(r.result); ok({ name: f.name, data: s.slice(s.indexOf(',') + 1) }); };
      r.onerror = function () { ok(null); };
      r.readAsDataURL(f);
    });
  }
  document.addEventListener('drop', function (e) {
    if (!hasFiles(e)) return;
    done();
    var files = Array.prototype.slice.call(e.dataTransfer.files);
    if (!all) files = files.filter(function (f) { return !/^image\//.test(f.type); });
    // Without includeImages the images go on to the page's own drop handler.
    if (all) { e.preventDefault(); e.stopPropagation(); }
    if (!files.length) return;
    e.preventDefault();
    Promise.all(files.map(read)).then(function (list) {
      list = list.filter(function (f) { return f; });
      if (!list.length || typeof invokeCSharpAction !== 'function') return;
      var m = { type: 'files-dropped', files: list };
      if (typeof window.nbNoteId === 'number') m.noteId = window.nbNoteId;
      invokeCSharpAction(JSON.stringify(m));
    });
  }, true);
  var style = document.createElement('style');
  style.textContent = 'html.nb-file-drop { outline: 3px dashed var(--file-drop-color); outline-offset: -3px; }';
  document.head.appendChild(style);
})();
</script>
""";
}
