/*
 * Collects outgoing bytes in a MemoryStream through a BinaryWriter; Reset empties it so the same
 * object can be reused.
 */
using System.IO;

namespace Cytanor.Com.Tcp
{
    public class ClientSendBuffer : System.IDisposable
    {
        public System.IO.BinaryWriter bw { get; set; }
        public System.IO.MemoryStream ms { get; set; }

        public void Write(byte[] data)
        {
            // Writes the raw bytes with no length prefix.
            this.bw.Write(data);
        }

        public byte[] buffer
        {
            // GetBuffer returns the stream's underlying array, which can be longer than the data
            // written; ms.Length gives the valid byte count.
            get { return this.ms.GetBuffer(); }
        }

        public void Reset()
        {
            // SetLength(0) also moves the position back to the start, so the next Write begins at
            // offset 0.
            this.ms.SetLength(0);
        }

        public ClientSendBuffer()
        {
            this.ms     = new MemoryStream();
            this.bw     = new BinaryWriter(this.ms);
        }

        ~ClientSendBuffer()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.ms != null)
                this.ms.Close();
            
            if (this.bw != null)
                this.bw.Close();

            if (disposing)
            {
                if (this.ms != null)
                    this.ms.Dispose();

                if (this.bw != null)
                    this.bw.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
