namespace TenetSDK.tenet.basics
{
    using System;

    internal interface ComCallback
    {
        byte[] reciveTCPData(String ip, byte[] data);

        void reciveUDPData(String ip, byte[] data);
    }
}
