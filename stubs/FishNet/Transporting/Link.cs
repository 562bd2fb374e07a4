// Stand-in for FishNet (FishNet.dll): the Tugboat transport's wire — one TCP stream per connection carrying
// length-prefixed packets, polled once a frame (no threads), and the listener on Tugboat's port.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FishNet.Transporting
{
    internal sealed class Link
    {
        TcpClient _dial;
        Task _connecting;
        Socket _socket;
        byte[] _in = new byte[1 << 16], _out = new byte[1 << 16];
        int _inLength, _outLength;
        bool _closeWhenSent;

        /// <summary>False once the stream is gone (refused, reset, closed by either side).</summary>
        public bool Alive { get; private set; } = true;
        public bool Connected => _socket != null;

        Link(Socket socket) { Open(socket); }
        Link(string host, ushort port)
        {
            _dial = new TcpClient();
            try { _connecting = _dial.ConnectAsync(host, port); }
            catch (Exception) { Alive = false; }
        }

        public static Link Dial(string host, ushort port) => new Link(host, port);

        void Open(Socket socket)
        {
            _socket = socket;
            _socket.NoDelay = true;
            _socket.Blocking = false;
        }

        /// <summary>Appends one packet (Int32 length, then the bytes) and sends what the socket takes now.</summary>
        public void Send(byte[] packet)
        {
            if (!Alive || _closeWhenSent) return;
            int need = _outLength + 4 + packet.Length;
            if (need > _out.Length) Array.Resize(ref _out, Math.Max(need, _out.Length * 2));
            for (int i = 0; i < 4; i++) _out[_outLength++] = (byte)(packet.Length >> (8 * i));
            Buffer.BlockCopy(packet, 0, _out, _outLength, packet.Length);
            _outLength += packet.Length;
            Flush();
        }

        void Flush()
        {
            if (_socket == null || !Alive) return;
            if (_outLength > 0)
            {
                int sent = _socket.Send(_out, 0, _outLength, SocketFlags.None, out SocketError error);
                if (error != SocketError.Success && error != SocketError.WouldBlock) { Close(false); return; }
                if (sent > 0) { Buffer.BlockCopy(_out, sent, _out, 0, _outLength - sent); _outLength -= sent; }
            }
            if (_outLength == 0 && _closeWhenSent) Close(false);
        }

        /// <summary>Finishes a dial, sends what is queued and adds the whole packets that arrived to received.</summary>
        public void Poll(List<byte[]> received)
        {
            if (!Alive) return;
            if (_socket == null)
            {
                if (!_connecting.IsCompleted) return;
                if (_connecting.IsFaulted || _connecting.IsCanceled || !_dial.Connected) { Close(false); return; }
                Open(_dial.Client);
            }
            Flush();
            while (Alive && _socket.Poll(0, SelectMode.SelectRead))
            {
                if (_inLength == _in.Length) Array.Resize(ref _in, _in.Length * 2);
                int n = _socket.Receive(_in, _inLength, _in.Length - _inLength, SocketFlags.None, out SocketError error);
                if (error == SocketError.WouldBlock) break;
                if (error != SocketError.Success || n == 0) { Close(false); break; }
                _inLength += n;
            }
            int at = 0;
            while (_inLength - at >= 4)
            {
                int length = _in[at] | (_in[at + 1] << 8) | (_in[at + 2] << 16) | (_in[at + 3] << 24);
                if (_inLength - at - 4 < length) break;
                var packet = new byte[length];
                Buffer.BlockCopy(_in, at + 4, packet, 0, length);
                received.Add(packet);
                at += 4 + length;
            }
            if (at > 0) { Buffer.BlockCopy(_in, at, _in, 0, _inLength - at); _inLength -= at; }
        }

        /// <summary>Closes the stream; with afterSending, once what is queued has gone out.</summary>
        public void Close(bool afterSending)
        {
            if (!Alive) return;
            if (afterSending && _socket != null && _outLength > 0) { _closeWhenSent = true; Flush(); return; }
            Alive = false;
            try { _socket?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            _socket?.Close();
            _dial?.Close();
        }

        /// <summary>Listens on every address at port; Accept hands out the streams that came in.</summary>
        internal sealed class Listener
        {
            readonly TcpListener _listener;
            public Listener(ushort port) { _listener = new TcpListener(IPAddress.Any, port); _listener.Start(); }
            public Link Accept() => _listener.Pending() ? new Link(_listener.AcceptSocket()) : null;
            public void Stop() => _listener.Stop();
        }
    }
}
