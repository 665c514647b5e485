// STAND-IN: a small working replacement for the outside AAPacker library, which no package
// registry serves. It is written from PakPatcher's calls only and uses its own simple layout:
//   [512-byte lead block][entry data, each padded to 512-byte blocks][file table][footer]
// The file table and the footer start at Header.FirstFileInfoOffset and run to the end of the
// file; SaveHeader rewrites only that tail. The footer is the table offset (8 bytes) and a magic.
using System.Text;

namespace AAPacker;

public sealed class AAPakFileInfo
{
    public string Name { get; set; } = "";
    public long Offset { get; set; }
    public long Size { get; set; }
    public long PaddingSize { get; set; }
    public DateTime CreateTime { get; set; }
    public DateTime ModifyTime { get; set; }
}

public sealed class AAPakHeader
{
    public long FirstFileInfoOffset { get; set; }
}

public sealed class AAPak
{
    private const int BlockSize = 512;
    private static readonly byte[] LeadMagic = "AAPKSTUB"u8.ToArray();
    private static readonly byte[] TailMagic = "AAPKTAIL"u8.ToArray();

    private readonly List<AAPakFileInfo> _files = new();
    private FileStream? _stream;
    private bool _readOnly;

    public AAPakHeader Header { get; } = new();

    /// <summary>Slots that entries left behind when they moved; their bytes are no longer used.</summary>
    public List<AAPakFileInfo> ExtraFiles { get; } = new();

    public string LastError { get; private set; } = "";

    /// <summary>Creates an empty archive at <paramref name="path"/> and keeps it open for writing.</summary>
    public bool NewPak(string path)
    {
        ClosePak();
        try
        {
            _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            _readOnly = false;
            var lead = new byte[BlockSize];
            LeadMagic.CopyTo(lead, 0);
            _stream.Write(lead);
            Header.FirstFileInfoOffset = BlockSize;
            return SaveHeader();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(ex.Message);
        }
    }

    public bool OpenPak(string path, bool readOnly)
    {
        ClosePak();
        try
        {
            _stream = new FileStream(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
            _readOnly = readOnly;
            if (_stream.Length < BlockSize + 16) return Fail("file too small for a pak");
            _stream.Position = _stream.Length - 16;
            var reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true);
            var tableOffset = reader.ReadInt64();
            if (!reader.ReadBytes(TailMagic.Length).AsSpan().SequenceEqual(TailMagic)) return Fail("not a pak file");
            if (tableOffset < BlockSize || tableOffset > _stream.Length - 16) return Fail("bad file table offset");
            Header.FirstFileInfoOffset = tableOffset;
            _stream.Position = tableOffset;
            var fileCount = reader.ReadInt32();
            var extraCount = reader.ReadInt32();
            for (var i = 0; i < fileCount; i++) _files.Add(ReadInfo(reader));
            for (var i = 0; i < extraCount; i++) ExtraFiles.Add(ReadInfo(reader));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentOutOfRangeException)
        {
            return Fail(ex.Message);
        }
    }

    public void ClosePak()
    {
        _stream?.Dispose();
        _stream = null;
        _files.Clear();
        ExtraFiles.Clear();
        Header.FirstFileInfoOffset = 0;
    }

    public bool GetFileByName(string name, ref AAPakFileInfo info)
    {
        var found = _files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (found is null) return false;
        info = found;
        return true;
    }

    public Stream ExportFileAsStream(AAPakFileInfo info)
    {
        var data = new byte[info.Size];
        _stream!.Position = info.Offset;
        _stream.ReadExactly(data);
        return new MemoryStream(data, writable: false);
    }

    /// <summary>
    /// Writes in place when the new bytes fit the entry's slot (Size + PaddingSize); otherwise
    /// writes them where the file table began and lists the old slot in ExtraFiles.
    /// </summary>
    public bool ReplaceFile(ref AAPakFileInfo info, Stream source, DateTime modifyTime)
    {
        if (!CanWrite()) return false;
        try
        {
            var data = ReadAll(source);
            var slot = info.Size + info.PaddingSize;
            if (data.Length <= slot)
            {
                _stream!.Position = info.Offset;
                _stream.Write(data);
                _stream.Write(new byte[slot - data.Length]);
                info.PaddingSize = slot - data.Length;
            }
            else
            {
                ExtraFiles.Add(new AAPakFileInfo { Offset = info.Offset, Size = info.Size, PaddingSize = info.PaddingSize });
                info.Offset = AppendData(data, out var padding);
                info.PaddingSize = padding;
            }
            info.Size = data.Length;
            info.ModifyTime = modifyTime;
            return true;
        }
        catch (IOException ex)
        {
            return Fail(ex.Message);
        }
    }

    public bool AddFileFromStream(string name, Stream source, DateTime createTime, DateTime modifyTime, bool autoSaveHeader, out AAPakFileInfo info)
    {
        info = new AAPakFileInfo { Name = name, CreateTime = createTime, ModifyTime = modifyTime };
        if (!CanWrite()) return false;
        try
        {
            var data = ReadAll(source);
            info.Offset = AppendData(data, out var padding);
            info.Size = data.Length;
            info.PaddingSize = padding;
            _files.Add(info);
            return !autoSaveHeader || SaveHeader();
        }
        catch (IOException ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>Writes the file table and the footer at FirstFileInfoOffset and cuts the file there.</summary>
    public bool SaveHeader()
    {
        if (!CanWrite()) return false;
        try
        {
            _stream!.Position = Header.FirstFileInfoOffset;
            var writer = new BinaryWriter(_stream, Encoding.UTF8, leaveOpen: true);
            writer.Write(_files.Count);
            writer.Write(ExtraFiles.Count);
            foreach (var f in _files) WriteInfo(writer, f);
            foreach (var f in ExtraFiles) WriteInfo(writer, f);
            writer.Write(Header.FirstFileInfoOffset);
            writer.Write(TailMagic);
            writer.Flush();
            _stream.SetLength(_stream.Position);
            _stream.Flush(flushToDisk: true);
            return true;
        }
        catch (IOException ex)
        {
            return Fail(ex.Message);
        }
    }

    private long AppendData(byte[] data, out long padding)
    {
        var offset = Header.FirstFileInfoOffset;
        padding = (BlockSize - data.Length % BlockSize) % BlockSize;
        _stream!.Position = offset;
        _stream.Write(data);
        _stream.Write(new byte[padding]);
        Header.FirstFileInfoOffset = offset + data.Length + padding;
        return offset;
    }

    private bool CanWrite()
    {
        if (_stream is null) return Fail("pak is not open");
        return !_readOnly || Fail("pak is open read-only");
    }

    private bool Fail(string message)
    {
        LastError = message;
        return false;
    }

    private static byte[] ReadAll(Stream source)
    {
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static AAPakFileInfo ReadInfo(BinaryReader reader) => new()
    {
        Name = reader.ReadString(),
        Offset = reader.ReadInt64(),
        Size = reader.ReadInt64(),
        PaddingSize = reader.ReadInt64(),
        CreateTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
        ModifyTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
    };

    private static void WriteInfo(BinaryWriter writer, AAPakFileInfo info)
    {
        writer.Write(info.Name);
        writer.Write(info.Offset);
        writer.Write(info.Size);
        writer.Write(info.PaddingSize);
        writer.Write(info.CreateTime.ToUniversalTime().Ticks);
        writer.Write(info.ModifyTime.ToUniversalTime().Ticks);
    }
}
