/*
 * Tracks one client's part in a transfer: its status, error and a MissingReceived flag, which
 * start at Waiting, OK and false. The static helpers scan a non-generic ArrayList of receivers,
 * casting each item to TransferReceiver. They set one client's status, set the flag on all
 * receivers, or build new lists filtered by status or by the flag, and they never add or remove
 * items in the input list. Equals matches a receiver against either another TransferReceiver or a
 * bare client object, and SetStatus uses that to find a receiver by its client.
 */
using System;
using System.Collections;
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility
{
    internal class TransferReceiver : ITransferReceiver
    {
        /// <summary>
        /// A public field, set in bulk by SetMissingReceived and filtered by
        /// GetClientsWithMissingValue.
        /// </summary>
        public bool MissingReceived;

        private IUser m_Client;

        private FileTransferStatus m_Status;

        private FileTransferError m_Error;

        public TransferReceiver(IUser a_Client)
        {
            m_Client = a_Client;
            m_Status = FileTransferStatus.Waiting;
            m_Error = FileTransferError.OK;
            MissingReceived = false;
        }

        public virtual IUser Client
        {
            get => m_Client;
            set => m_Client = value;
        }

        public virtual FileTransferStatus Status
        {
            get => m_Status;
            set => m_Status = value;
        }

        public virtual FileTransferError Error
        {
            get => m_Error;
            set => m_Error = value;
        }

        /// <summary>
        /// Compares clients, not receivers. A TransferReceiver argument is reduced to its Client,
        /// and any other object is treated as the client itself, then compared with
        /// client.Equals(Client), so the argument's own Equals decides. A null argument, or a
        /// receiver whose client is null, is never equal.
        /// </summary>
        public override bool Equals(object a_Compare)
        {
            if (a_Compare == null)
            {
                return false;
            }

            object client;
            // This is an exact type check: an instance of a subclass of TransferReceiver falls to
            // the else branch and is compared as if it were a client.
            if (a_Compare.GetType().Equals(typeof(TransferReceiver)))
            {
                client = (a_Compare as TransferReceiver).Client;
            }
            else
            {
                client = a_Compare;
            }

            if (client == null)
            {
                return false;
            }

            if (client.Equals(Client))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates only the first receiver whose client equals a_Client and returns true; if none
        /// match, it returns false and changes nothing. Every item must be a non-null
        /// TransferReceiver, because the as-cast gives null otherwise and the Equals call then
        /// throws.
        /// </summary>
        public static bool SetStatus(ArrayList a_Receivers, object a_Client, FileTransferStatus a_Status)
        {
            var count = a_Receivers.Count;
            var i = 0;
            // The if skips the loop on an empty list, where a bare do-while would read item 0.
            if (i < count)
            {
                do
                {
                    var transferReceiver =
                        a_Receivers[i] as TransferReceiver;
                    if (transferReceiver.Equals(a_Client))
                    {
                        // Writes the field directly, which bypasses the virtual Status setter a
                        // subclass might override.
                        transferReceiver.m_Status = a_Status;
                        return true;
                    }

                    i++;
                } while (i < count);
            }

            return false;
        }

        /// <summary>
        /// Returns a new list, possibly empty, of the receivers whose Status equals a_Status, in
        /// list order, sharing the same receiver objects. For example, with statuses Waiting,
        /// Completed, Waiting and a_Status Waiting, it returns items 0 and 2.
        /// </summary>
        public static ArrayList GetClientsWith(ArrayList a_Receivers, FileTransferStatus a_Status)
        {
            var arrayList = new ArrayList();
            var count = a_Receivers.Count;
            var i = 0;
            if (i < count)
            {
                do
                {
                    var transferReceiver =
                        a_Receivers[i] as TransferReceiver;
                    if (transferReceiver.Status == a_Status)
                    {
                        arrayList.Add(transferReceiver);
                    }

                    i++;
                } while (i < count);
            }

            return arrayList;
        }

        /// <summary>
        /// This is the complement of GetClientsWith: for the same status, the two results together
        /// hold every receiver exactly once.
        /// </summary>
        public static ArrayList GetClientsWithout(ArrayList a_Receivers, FileTransferStatus a_Status)
        {
            var arrayList = new ArrayList();
            var count = a_Receivers.Count;
            var i = 0;
            if (i < count)
            {
                do
                {
                    var transferReceiver =
                        a_Receivers[i] as TransferReceiver;
                    if (transferReceiver.Status != a_Status)
                    {
                        arrayList.Add(transferReceiver);
                    }

                    i++;
                } while (i < count);
            }

            return arrayList;
        }

        /// <summary>
        /// Sets the flag on every receiver, and does nothing on an empty list.
        /// </summary>
        public static void SetMissingReceived(ArrayList a_Receivers, bool a_Value)
        {
            var count = a_Receivers.Count;
            var i = 0;
            if (i < count)
            {
                do
                {
                    (a_Receivers[i] as TransferReceiver).MissingReceived = a_Value;
                    i++;
                } while (i < count);
            }
        }

        /// <summary>
        /// Returns a new list of the receivers whose MissingReceived equals a_Value, in list order.
        /// </summary>
        public static ArrayList GetClientsWithMissingValue(ArrayList a_Receivers,
            bool a_Value)
        {
            var arrayList = new ArrayList();
            var count = a_Receivers.Count;
            var i = 0;
            if (i < count)
            {
                do
                {
                    var transferReceiver =
                        a_Receivers[i] as TransferReceiver;
                    if (transferReceiver.MissingReceived == a_Value)
                    {
                        arrayList.Add(transferReceiver);
                    }

                    i++;
                } while (i < count);
            }

            return arrayList;
        }
    }
}
