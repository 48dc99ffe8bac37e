using System;
using Newtonsoft.Json;

namespace VRSketch4
{
    /* One message from the cloud server (CloudNetworking.CloudMessage): JSON text, followed by a
     * binary message of 'rawlength' bytes in '_rawdata' when rawlength > 0. */
    [Serializable]
    public class SCommand
    {
        public string cmd;
        public int rawlength;
        public int id;
        public string name;
        public string[] names;
        public uint col;
        public int done;
        public int count;
        public float[] f;
        public double[] param;

        [JsonIgnore]
        public byte[] _rawdata;
    }
}
