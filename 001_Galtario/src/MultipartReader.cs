/// <summary>
/// Steps through a multipart body one part at a time by searching for the boundary. The constructor
/// adds a leading "--" to the boundary when it is absent and finds its first occurrence. Each
/// TryAdvanceToNextPart call skips that delimiter plus two characters, stops at a closing "--", and
/// finds the next delimiter, which ReadSegment then uses as the end of the part.
/// </summary>
internal class MultipartReader
{
    private readonly string _text;
    private readonly string _sep;
    private int _pos;
    private int _sepStart;

    internal MultipartReader(string text, string boundary)
    {
        _text = text;
        if (!boundary.StartsWith("--", System.StringComparison.Ordinal))
            boundary = "--" + boundary;
        _sep = boundary;
        _sepStart = _text.IndexOf(boundary, System.StringComparison.Ordinal);
    }

    internal string Boundary => _sep;

    internal bool TryAdvanceToNextPart()
    {
        _pos = _sepStart + Boundary.Length + 2;
        if (_sepStart < 0 || _pos >= _text.Length)
            return false;
        if (_text.Substring(_pos - 2, 2) == "--")
            return false;
        _sepStart = _text.IndexOf(Boundary, _pos, System.StringComparison.Ordinal);
        return true;
    }

    internal string ReadSegment()
    {
        return _sepStart < 0 ? _text.Substring(_pos) : _text.Substring(_pos, _sepStart - _pos);
    }
}
