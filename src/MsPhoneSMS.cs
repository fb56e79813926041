/*
 * Sends a single text SMS through the native SMS API in sms.dll. SendMessage opens a send-mode
 * handle and lays out the destination address and provider-specific data as raw byte blocks in
 * their native layouts. It then sends the UTF-16 message text and closes the handle in a finally
 * block. Any nonzero result from opening or sending becomes an exception that propagates to the
 * caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FenraLor
{
    public class MsPhoneSMS
    {
        /// <summary>
        /// Protocol name passed to SmsOpen to select text messaging.
        /// </summary>
        private static string SMS_MSGTYPE_TEXT = "Microsoft Text SMS Protocol";

        private static long SMS_MODE_SEND = 0x00000002;
        private static long SMS_OPTION_DELIVERY_NONE = 0x00000000;
        private static long SMS_OPTION_DELIVERY_NO_RETRY = 0x00000001;
        private static long PS_MESSAGE_OPTION_NONE = 0x00000000;

        private enum PROVIDER_SPECIFIC_MESSAGE_CLASS
        {
            PS_MESSAGE_CLASS0 = 0,
            PS_MESSAGE_CLASS1 = 1,
            PS_MESSAGE_CLASS2 = 2,
            PS_MESSAGE_CLASS3 = 3
        };

        private enum PROVIDER_SPECIFIC_REPLACE_OPTION
        {
            PSRO_NONE = 0,
            PSRO_REPLACE_TYPE1 = 1,
            PSRO_REPLACE_TYPE2 = 2,
            PSRO_REPLACE_TYPE3 = 3,
            PSRO_REPLACE_TYPE4 = 4,
            PSRO_REPLACE_TYPE5 = 5,
            PSRO_REPLACE_TYPE6 = 6,
            PSRO_REPLACE_TYPE7 = 7,
            PSRO_RETURN_CALL = 8,
            PSRO_DEPERSONALIZATION = 9
        };

        /// <summary>
        /// Native layout of the provider-specific data. SendMessage writes the equivalent bytes by
        /// hand into bProvSpec rather than marshalling this struct.
        /// </summary>
        private struct TEXT_PROVIDER_SPECIFIC_DATA
        {
            public IntPtr dwMessageOptions;
            public PROVIDER_SPECIFIC_MESSAGE_CLASS psMessageClass;
            public PROVIDER_SPECIFIC_REPLACE_OPTION psReplaceOption;
        };

        private enum SMS_DATA_ENCODING
        {
            SMSDE_OPTIMAL = 0,
            SMSDE_GSM = 1,
            SMSDE_UCS2 = 2
        };

        // SmsOpen is used
        [DllImport("sms.dll", EntryPoint = "SmsOpen")]
        private static extern IntPtr SmsOpen(string ptsMessageProtocol, IntPtr dwMessageModes, ref IntPtr psmshHandle, IntPtr phMessageAvailableEvent);

        // SmsSendMessage is used
        [DllImport("sms.dll", EntryPoint = "SmsSendMessage")]
        private static extern IntPtr SmsSendMessage(IntPtr smshHandle, IntPtr psmsaSMSCAddress, IntPtr psmsaDestinationAddress, IntPtr pstValidityPeriod, Byte[] pbData, IntPtr dwDataSize, Byte[] pbProviderSpecificData, IntPtr dwProviderSpecificDataSize, SMS_DATA_ENCODING smsdeDataEncoding, IntPtr dwOptions, IntPtr psmsmidMessageID);

        // SmsClose is used
        [DllImport("sms.dll", EntryPoint = "SmsClose")]
        private static extern IntPtr SmsClose(IntPtr smshHandle);

        // Sends a message 
        public static void SendMessage(string sPhoneNumber, string sMessage)
        {
            // Starts at zero so that the finally block closes only a handle that SmsOpen actually
            // filled in.
            IntPtr smshHandle = IntPtr.Zero;
            try
            {
                // Made of a 4-byte number type followed by a 512-byte address field, matching the
                // writes below.
                const int ADDRESSBLOCKSIZE = 516; // SMS_ADDRESS struct
                IntPtr res;

                // Open SMSEngine
                res = SmsOpen(SMS_MSGTYPE_TEXT, (IntPtr)SMS_MODE_SEND, ref smshHandle, IntPtr.Zero);

                // Check Result
                if (res != IntPtr.Zero)
                    throw new Exception("Could not open SMS.");

                // Create pointer for destination address
                Byte[] bDestinationBlock = new Byte[ADDRESSBLOCKSIZE];

                // The buffer is pinned for the whole block because SmsSendMessage receives its raw
                // address, so the send call must stay inside the fixed scope.
                unsafe
                {
                    fixed (Byte* pDestination = &bDestinationBlock[0])
                    {
                        Byte* pDest = pDestination;

                        // Populate 4 bytes (TypeOfNumber)
                        Marshal.WriteInt32((IntPtr)pDest, 0);

                        pDest += 4;

                        // The number is written as UTF-16 with no terminator; the zero-filled rest
                        // of the block ends it. For example, a 10-digit number takes 20 bytes, at
                        // offsets 4 to 23.
                        Byte[] bAddress = System.Text.UnicodeEncoding.Unicode.GetBytes(sPhoneNumber);

                        // Populate 512 Bytes (Address)
                        foreach (Byte bAddr in bAddress)
                        {
                            Marshal.WriteByte((IntPtr)pDest, bAddr);
                            pDest++;
                        }
                 
                            Byte[] bSMSTextMessage;
                            // The text is sent as UTF-16 bytes, and dwDataSize is their byte
                            // count, which is twice the character count.
                            bSMSTextMessage = System.Text.UnicodeEncoding.Unicode.GetBytes(sMessage);

                            // Twelve bytes hold three 4-byte fields. Only the second, at offset 4,
                            // is set, to message class 1; the others stay zero, meaning no message
                            // options and no replace option.
                            Byte[] bProvSpec = new Byte[12];
                            Buffer.BlockCopy(BitConverter.GetBytes((Int32)PROVIDER_SPECIFIC_MESSAGE_CLASS.PS_MESSAGE_CLASS1), 0, bProvSpec, 4, 4); // message class

                            // Data length in bytes
                            IntPtr dwDataSize = (IntPtr)bSMSTextMessage.Length;

                            // Send message
                            res = SmsSendMessage(smshHandle,
                                IntPtr.Zero,
                                (IntPtr)pDestination,
                                IntPtr.Zero,
                                bSMSTextMessage,
                                dwDataSize,
                                bProvSpec,
                                (IntPtr)bProvSpec.Length,
                                SMS_DATA_ENCODING.SMSDE_OPTIMAL,
                                (IntPtr)SMS_OPTION_DELIVERY_NONE,
                                IntPtr.Zero);

                            // Check result
                            if (res != IntPtr.Zero)
                                throw new Exception("SMS send failed.");
                  
                    }

                }
            }
            finally
            {
                // Runs on success and after either thrown exception, so each opened handle is
                // closed once.
                if (smshHandle != IntPtr.Zero)
                {
                    SmsClose(smshHandle);
                }
            }

        }
    }
}
