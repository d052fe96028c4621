/*
 * Wraps the ping service client in two static calls that never throw. Each call creates a client,
 * makes one request, closes the proxy and turns any exception into false.
 */
using System;
using System.ServiceModel;
using FiscalServiceCommon.FiscalCallbackService;

namespace FiscalServiceCommon
{
    public class ServerPinger
    {
        /// <summary>
        /// Sends the server and register info. The result is the service's reply, or false if
        /// creating, calling or closing the client throws.
        /// </summary>
        public static bool Ping(long ServerId, FiscalServerInfo srv, FiscalRegisterInfo[] printers)
        {
            bool IRes = false;

            try
            {
                using (FiscalPingServiceClient p = new FiscalPingServiceClient())
                {
                    IRes = p.Ping(ServerId, srv, printers);
                    DestroyProxyObject(p);
                }
            }
            catch
            {
                IRes = false;
            }

            return IRes;
        }

        /// <summary>
        /// On a failed call, info gets a fixed error text instead of the service's reply. pwd_md5
        /// is not sent.
        /// </summary>
        public static bool TestConnection(long ServerId, string person, string guid, string auth, string pwd_md5, out string info)
        {
            info = string.Empty;
            bool IRes = false;

            try
            {
                using (FiscalPingServiceClient p = new FiscalPingServiceClient())
                {
                    IRes = p.Test(out info, ServerId, person, guid, auth);
                    DestroyProxyObject(p);
                }
            }
            catch
            {
                info = "Ошибка. Невозможно соединится с сервисом ПЦ";
                IRes = false;
            }

            return IRes;
        }

        /// <summary>
        /// Tries a graceful Close first and falls back to Abort on any exception. The outer catch
        /// also swallows a failure of Abort, so shutting down the proxy never throws.
        /// </summary>
        private static void DestroyProxyObject(IFiscalPingService proxy)
        {
            ICommunicationObject cProxy = proxy as ICommunicationObject;
            if (cProxy != null)
            {
                try
                {
                    try
                    {
                        cProxy.Close();
                    }
                    catch (CommunicationException)
                    {
                        cProxy.Abort();
                    }
                    catch (TimeoutException)
                    {
                        cProxy.Abort();
                    }
                    catch (Exception)
                    {
                        cProxy.Abort();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
