/*
 * Stores and updates records that pair an applicant user with a trip, in the MongoDB collection
 * "UserTrips" of database "Jalvovik_WMS". Every static operation first calls
 * MongoManager.IsThereAnyMongo and returns false or null when it fails. It then gets the
 * collection through GetCollection, which repeats that check. New records start not completed and
 * with GrantingUserId 0. SetCompleted and Delete work on a record by its Id, and GetDocument looks
 * one up by granting user and trip.
 */
using ERP.Database;
using MongoDB.Bson;
using MongoDB.Driver;
using Jalvovik.WMS.ViewModel;

namespace Jalvovik.WMS.Documents
{
    public class UserTripDocument
    {
        public ObjectId Id { get; set; }
        public int ApplicantUserId { get; set; }
        public int GrantingUserId { get; set; }
        public int TripId { get; set; }
        public bool IsCompleted { get; set; }

        /// <summary>
        /// These defaults mean a record added through Add(applicantUserId, tripId) has
        /// GrantingUserId 0, so GetDocument finds it only when called with userId 0 until another
        /// caller stores a granting user.
        /// </summary>
        public UserTripDocument()
        {
            IsCompleted = false;
            GrantingUserId = 0;
        }

        public static bool Add(int applicantUserId, int tripId)
        {
            if (!MongoManager.IsThereAnyMongo()) return false;

            var collection = GetCollection();
            var document = new UserTripDocument();
            document.ApplicantUserId = applicantUserId;
            document.TripId = tripId;
            collection.InsertOne(document);

            return true;
        }

        public static bool Add(UserTripDocument userTripDocument)
        {
            if (!MongoManager.IsThereAnyMongo()) return false;

            var collection = GetCollection();

            collection.InsertOne(userTripDocument);

            return true;
        }

        /// <summary>
        /// Only the argument's Id is used: the stored copy is marked completed and written back, so
        /// other changes made on the argument are not saved. Returns false when the database is
        /// unavailable or no record has that Id.
        /// </summary>
        public static bool SetCompleted(UserTripDocument userTripDocument)
        {
            if (!MongoManager.IsThereAnyMongo()) return false;

            var collection = GetCollection();

            // If no document has this Id, FirstOrDefault returns null and nothing is replaced.
            var document = collection.Find(x => x.Id == userTripDocument.Id).FirstOrDefault();
            if (document == null) return false;

            document.IsCompleted = true;

            return collection.ReplaceOne(x => x.Id == userTripDocument.Id, document).IsAcknowledged;
        }

        public static bool Delete(UserTripDocument userTripDocument)
        {
            if (!MongoManager.IsThereAnyMongo()) return false;

            var collection = GetCollection();

            // The fetched document is only changed in memory; the delete below removes it
            // regardless, and a missing Id deletes nothing.
            var document = collection.Find(x => x.Id == userTripDocument.Id).FirstOrDefault();

            if (document != null) document.IsCompleted = true;

            return collection.DeleteOne(x => x.Id == userTripDocument.Id).IsAcknowledged;
        }

        public static UserTripDocument GetDocument(int userId, int tripId)
        {
            // Without a reachable database nothing is found.
            if (!MongoManager.IsThereAnyMongo()) return null;

            var collection = GetCollection();

            // Matches on GrantingUserId, not ApplicantUserId. When several records match,
            // FirstOrDefault returns whichever the query yields first.
            return collection.Find(x => x.GrantingUserId == userId && x.TripId == tripId).FirstOrDefault();
        }

        public static IMongoCollection<UserTripDocument> GetCollection()
        {
            // Returns null when no database is reachable, which is why every caller checks
            // availability before calling this.
            if (!MongoManager.IsThereAnyMongo()) return null;
            var client = MongoManager.GetClient();
            var database = client.GetDatabase("Jalvovik_WMS");
            return database.GetCollection<UserTripDocument>("UserTrips");
        }
    }
}
