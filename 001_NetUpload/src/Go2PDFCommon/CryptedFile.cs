/*
 * Wraps a stream so that written bytes are scrambled by adding a repeating key byte by byte, and
 * read back by subtracting the same key. The writer puts a 20-byte header before the first data
 * byte: a 2-character code, an 8-character marker, and the decimal sum of the key bytes padded to
 * 10 characters. On its first Read, the reader consumes those 20 bytes and throws if the stored
 * sum differs from the sum of its own key. Both classes carry their key index across calls, so
 * data split over many Write or Read calls decodes the same as one block. Neither class supports
 * seeking, so reading must start at the header.
 */
using System;
using System.IO;
using System.Text;

namespace Go2PDFCommon
{
    /// <summary>
    /// Write-only, forward-only stream. The key must be non-empty, because Write indexes _password
    /// at the current key position and takes the modulo of its length.
    /// </summary>
    public class CryptedWriter : Stream
    {
        byte[] _password;
        /// <summary>
        /// Index of the key byte for the next data byte; it wraps to 0 after the last key byte and
        /// is never reset between Write calls.
        /// </summary>
        int _posInPassword;
        int _position;
        /// <summary>
        /// Set once the header has been written, or once ReadHeader has run, so the header appears
        /// only before the first data byte.
        /// </summary>
        bool _headerWritten;
        Stream _stream;

        /// <summary>
        /// FileMode.Create truncates an existing file, and FileShare.None keeps other handles off
        /// it until Close.
        /// </summary>
        public CryptedWriter(string path, byte[] password)
        {
            _password = password;
            _posInPassword = 0;
            _position = 0;
            _headerWritten = false;
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// The given stream is owned from here on: Close closes it too.
        /// </summary>
        public CryptedWriter(Stream stream, byte[] password)
        {
            _password = password;
            _posInPassword = 0;
            _position = 0;
            _headerWritten = false;
            _stream = stream;
        }

        #region Overrides
        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
	        get{return true;}
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override long Length
        {
	        get {return Position;}
        }

        public override long Position
        {
	        get
	        {
		        return _position;
	        }
	        set
	        {
	        }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
	        throw new System.NotSupportedException();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
	        throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
	        throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!_headerWritten)
                WriteHeader();

            for (int i = offset; i < offset + count; i++)
            {
                byte data = buffer[i];
                // Each output byte is (data + 255 - key) mod 256, computed without overflow by
                // subtracting 256 when the sum passes 255. With key 10 and data 20, xor is 245, 20
                // + 245 = 265, and 265 - 256 = 9 is written.
                byte xor = (byte)(byte.MaxValue - _password[_posInPassword]);
                if (data + xor > byte.MaxValue)
                    _stream.WriteByte((byte)(data + xor - (byte.MaxValue + 1)));
                else
                    _stream.WriteByte((byte)(data + xor));
                // Because the index carries across calls, writing 3 bytes and then 2 uses key
                // bytes 0 to 4, the same as one 5-byte write.
                _posInPassword = (_posInPassword + 1) % _password.Length;
            }
        }

        public override void Close()
        {
            _stream.Close();
        }

        #endregion

        /// <summary>
        /// Reads 20 bytes from the wrapped stream and compares the key-byte sum with the number in
        /// bytes 10 to 19, throwing ApplicationException on a mismatch. Afterwards Write skips
        /// writing its own header.
        /// </summary>
        public void ReadHeader()
        {
            byte[] header = new byte[20];
            _stream.Read(header, 0, 20);

            int computedPassword = 0;
            foreach(char c in _password)
            {
                computedPassword += c;
            }

            int readPassword = int.Parse(Encoding.ASCII.GetString(header, 10, 10));
            if (computedPassword != readPassword)
                throw new System.ApplicationException("Licence non valide : " + computedPassword + " " + int.Parse(Encoding.ASCII.GetString(header, 10, 10)));

            _position = 0;
            _headerWritten = true;
        }

        /// <summary>
        /// Header layout: bytes 0-1 hold the code "01", bytes 2-9 a fixed 8-character marker, and
        /// bytes 10-19 the sum of the key bytes as decimal ASCII. The reader checks only the last
        /// field.
        /// </summary>
        private void WriteHeader()
        {
            byte[] header = Encoding.ASCII.GetBytes("01");
            _stream.Write(header, 0, header.Length);

            header = Encoding.ASCII.GetBytes("VELVILIA");
            _stream.Write(header, 0, header.Length);

            int password = 0;
            foreach (byte c in _password)
            {
                password += c;
            }
            // Key bytes {1, 2, 3} give "6", which is padded with nine spaces to fill the 10-byte
            // field.
            string passwordString = password.ToString();
            // padding
            if (passwordString.Length < 10)
                passwordString += new string(' ', 10 - passwordString.Length);

            header = Encoding.ASCII.GetBytes(passwordString);
            _stream.Write(header, 0, 10);

            _headerWritten = true;
        }
    }

    /// <summary>
    /// Read-only counterpart of CryptedWriter over a file. It must use the same key, because both
    /// the header check and the byte-by-byte subtraction depend on it.
    /// </summary>
    public class CryptedReader : Stream
    {
        byte[] _password;
        int _posInPassword;
        int _position;
        bool _headerWritten;
        FileStream _stream;

        public CryptedReader(string path, byte[] password)
        {
            _password = password;
            _posInPassword = 0;
            _position = 0;
            _headerWritten = false;
            // FileShare.Read lets other readers open the file at the same time, but not writers.
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }


        #region Overrides
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Length is the raw file length, so it includes the 20-byte header and not just the
        /// decoded data.
        /// </summary>
        public override long Length
        {
            get
            {
                return _stream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return _position;
            }
            set
            {
            }
        }

        /// <summary>
        /// Fills buffer from index 0 with up to count raw bytes and decodes them in place. The
        /// return value is the number of bytes read, which is 0 at end of file.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (offset != 0)
                throw new ArgumentException("Offset must be = 0");

            // The first call consumes and checks the header, so the data handed back never
            // includes it.
            if (!_headerWritten)
                ReadHeader();

            int read = _stream.Read(buffer, 0, count);

            for (int i = 0; i < read; i++)
            {
                byte xor = (byte)(byte.MaxValue - _password[_posInPassword]);
                byte data = buffer[i];
                // Reverses the writer's step. Stored byte 9 with xor 245 is below xor, so 9 + (256
                // - 245) = 20 comes back; a stored byte at or above xor simply has xor subtracted.
                if (data < xor)
                    buffer[i] = (byte)(data + ((byte.MaxValue + 1) - xor));
                else
                    buffer[i] = (byte)(data - xor);

                // Advances once per decoded byte and wraps, so it stays in step with the writer
                // however the reads are split.
                _posInPassword = (_posInPassword + 1) % _password.Length;
            }
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }

        public void ReadHeader()
        {
            byte[] header = new byte[20];
            _stream.Read(header, 0, 20);

            int passwordReceived = 0;
            foreach (byte c in _password)
            {
                passwordReceived += c;
            }

            // int.Parse accepts the trailing spaces the writer pads with. A field that is not a
            // number throws FormatException before the comparison.
            int passwordExpected = int.Parse(Encoding.ASCII.GetString(header, 10, 10));

            if (passwordReceived != passwordExpected)
                throw new ApplicationException("Licence non valide : " + passwordReceived + " " + passwordExpected);

            _position = 0;
            _headerWritten = true;
        }

        /// <summary>
        /// Closes the file opened in the constructor.
        /// </summary>
        public override void Close()
        {
            _stream.Close();
        }

        #endregion
    }
}
