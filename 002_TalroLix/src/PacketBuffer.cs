/*
 * Holds one datagram's bytes, counter and source endpoint.
 */
using System;
using System.Net.Sockets;

namespace TalroLix
{
    public class PacketBuffer
    {        
        public uint Counter;
        public Byte[] Buffer;
        public string Host;
        public int Port;
    }   
}
