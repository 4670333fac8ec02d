using PelviTia.Admin;
using PelviTia.Data;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;

namespace PelviTia.Background
{
    /// <summary>
    /// This plugin answers requests for cardholders and their photos and stores
    /// photo and user text updates received through the message communication
    /// </summary>
    public class QueryResponder : BackgroundPlugin
    {
        /// <summary>
        /// The message communication used for receiving requests and sending responses
        /// </summary>
        MessageCommunication comms;

        /// <summary>
        /// Id of this plugin background process object.
        /// Unique GUID number.
        /// </summary>
        public override Guid Id
        {
            get
            {
                return PelviTiaDefinition.IxrivoSaltoQueryResponderPlugin;
            }
        }

        public override string Name
        {
            get
            {
                return "Ixrivo Access Query Responder";
            }
        }

        /// <summary>
        /// Information about environment where this background plugin should be used.
        /// </summary>
        public override System.Collections.Generic.List<VideoOS.Platform.EnvironmentType> TargetEnvironments
        {
            get
            {
                return new List<EnvironmentType> { EnvironmentType.SmartClient, EnvironmentType.Administration };
            }
        }

        /// <summary>
        /// Message filter for the query cardholders/staff members message
        /// </summary>
        object queryUsers;

        /// <summary>
        /// The response base for query cardholders/staff members
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sender">The sender.</param>
        /// <returns></returns>
        public object QueryUsers(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            // Starts empty, so a failed query still sends a response, carrying an empty array.
            var result = new List<SaltoDbUser>();
            try
            {
                var cs = Utility.SQL_CONNECTION_STRING();

                // A string payload is read as a connection string. A malformed one throws in the
                // builder and leads to the empty response.
                if (message.Data is string)
                {
                    // Only the database is taken from the request: server and login stay the configured ones
                    cs = new SqlConnectionStringBuilder(cs) { InitialCatalog = new SqlConnectionStringBuilder(message.Data as string).InitialCatalog }.ConnectionString;
                }
                using (SqlConnection sqlConnection = new SqlConnection(cs))
                {
                    using (var context = new SaltoDbContext(sqlConnection, contextOwnsConnection: true))
                    {
                        // Photos are cleared after loading, so the list reply carries no images.
                        // QueryUserImage serves them one user at a time.
                        result = context.Users
                            .OrderBy(x => x.LastName)
                            .ThenBy(x => x.FirstName)
                            .ToList();
                    }
                }
                //remove photos
                result.ForEach(x => { x.Photo = null; });
            }
            catch (Exception excpt)
            {
            }

            var response = new Message("Ixrivo.Salto.ResponseUsers", result.ToArray());
            // The reply goes only to the endpoint that sent the request.
            comms.TransmitMessage(response, message.ExternalMessageSourceEndPoint, null, null);

            return null;
        }

        /// <summary>
        /// This filter handle is kept so Close can unregister it.
        /// </summary>
        object getPhoto;

        /// <summary>
        /// The user info response base
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sender">The sender.</param>
        /// <returns></returns>
        public object QueryUserImage(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            // A non-string payload is dropped and no reply is sent.
            if (!(message.Data is string))
            {
                return null;
            }

            //assume the photo is not retrieved
            byte[] photo = null;
            string userId = message.Data as string;
            //convert to bytes
            byte[] userIdB = Encoding.UTF8.GetBytes(userId);
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(Utility.SQL_CONNECTION_STRING()))
                {
                    using (SaltoDbContext context = new SaltoDbContext(sqlConnection, contextOwnsConnection: true))
                    {
                        var query = context.Users.FirstOrDefault(x => x.ExtUserID == userId);
                        //if the user is null, notify error
                        if (query == null)
                        {
                            // An empty array marks an unknown user or a failed read. A found
                            // user's Photo is sent as stored.
                            photo = new byte[0];
                        }
                        else
                        {
                            //otherwise set the image
                            photo = query.Photo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                photo = new byte[0];
            }
            //then send back the result
            var response = new Message("Ixrivo.Salto.ResponsePhoto",
                new byte[][] { userIdB, photo }
                );
            // The reply pairs the UTF-8 user id with the photo, so the requester can match replies
            // that arrive out of order.
            comms.TransmitMessage(response, message.ExternalMessageSourceEndPoint, null, null);

            return null;
        }

        object savePhoto;

        /// <summary>
        /// Response base for saving photos
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sender">The sender.</param>
        /// <returns></returns>
        public object SaveUserImage(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            // Any other payload shape is dropped without a reply.
            if (!(message.Data is byte[][]))
            {
                return null;
            }

            //assume valid message format is [userId, image]
            var messageData = message.Data as byte[][];
            if (messageData.Length != 2)
            {
                return null;
            }

            var userId = messageData[0];
            var photo = messageData[1];

            //then convert to string
            var ExtUserId = Encoding.UTF8.GetString(userId);

            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(Utility.SQL_CONNECTION_STRING()))
                {
                    using (SaltoDbContext context = new SaltoDbContext(sqlConnection, true))
                    {
                        // When no user matches, this line throws and the catch swallows it, so
                        // nothing is saved. No reply is sent in either case.
                        context.Users.FirstOrDefault(x => x.ExtUserID == ExtUserId).Photo = photo;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception excpt)
            {
            }

            return null;
        }

        object updateUserText;

        /// <summary>
        /// The update user text response base
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sender">The sender.</param>
        /// <returns></returns>
        public object UpdateUserText(VideoOS.Platform.Messaging.Message message, FQID destination, FQID sender)
        {
            //get the input from the message
            string[] messageData = message.Data as string[];
            if (messageData == null)
            {
                return null;
            }

            // Expects exactly ExtUserID, phone number, GPF1 and GPF2, in that order.
            if (messageData.Length != 4)
            {
                return null;
            }

            string extUserId = messageData[0];
            string phoneNumber = messageData[1];
            string gpf1 = messageData[2];
            string gpf2 = messageData[3];
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(Utility.SQL_CONNECTION_STRING()))
                {
                    using (SaltoDbContext context = new SaltoDbContext(sqlConnection, true))
                    {
                        // When no user matches, the assignments throw and are swallowed, so
                        // nothing is saved.
                        var user = context.Users.FirstOrDefault(x => x.ExtUserID == extUserId);
                        user.PhoneNumber = phoneNumber;
                        user.GPF1 = gpf1;
                        user.GPF2 = gpf2;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception excpt)
            {
            }
            return null;
        }

        /// <summary>
        /// Called when the plugin closes. Use it to release resources like threads and files.
        /// </summary>
        public override void Close()
        {
            // The null checks cover Close running before the Init work item has set comms.
            comms?.UnRegisterCommunicationFilter(queryUsers);
            comms?.UnRegisterCommunicationFilter(savePhoto);
            comms?.UnRegisterCommunicationFilter(getPhoto);
            comms?.UnRegisterCommunicationFilter(updateUserText);
            MessageCommunicationManager.Stop(EnvironmentManager.Instance.CurrentSite.ServerId);
        }

        /// <summary>
        /// Called when the plugin shall start.
        /// Use it to initialize properties and start running threads, if any.
        /// </summary>
        public override void Init()
        {
            // Set-up runs on a thread-pool thread because it sleeps for up to 20 seconds, which
            // would otherwise block Init.
            ThreadPool.QueueUserWorkItem((x) =>
            {
                EnvironmentManager.Instance.Log(false, "SALTO QueryResponder", "Query responder starting!");

                MessageCommunicationManager.Start(EnvironmentManager.Instance.CurrentSite.ServerId);
                MessageCommunicationManager.Security = MessageCommunicationManager.SecurityLevel.High;
                Thread.Sleep(10000);
                comms = MessageCommunicationManager.Get(EnvironmentManager.Instance.CurrentSite.ServerId);
                // Waits up to 50 × 200 ms, which is 10 seconds, for a connection. The filters
                // below are registered whether or not it connected.
                for (int i = 0; i < 50; i++)
                {
                    if (comms.IsConnected)
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }

                //init the filters
                queryUsers = this.comms.RegisterCommunicationFilter(QueryUsers,
                    new CommunicationIdFilter("Ixrivo.Salto.RequestUsers"));
                getPhoto = this.comms.RegisterCommunicationFilter(QueryUserImage,
                    new CommunicationIdFilter("Ixrivo.Salto.RequestPhoto"));
                savePhoto = this.comms.RegisterCommunicationFilter(SaveUserImage,
                    new CommunicationIdFilter("Ixrivo.Salto.UpdatePhoto"));
                updateUserText = this.comms.RegisterCommunicationFilter(UpdateUserText,
                    new CommunicationIdFilter("Ixrivo.Salto.UpdateUser"));

                //log msg
                EnvironmentManager.Instance.Log(false, "SALTO QueryResponder", "Query responder started!");
            });
        }
    }
}
