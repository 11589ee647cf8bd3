/*
 * Chooses which photos a subscriber is shown, stores each choice as a Download row, and turns
 * those rows into Photo objects carrying caption, byline, publisher name and path. CurrentPhotoSet
 * does the main work. It loads the subscriber's current downloads, switches to error announcements
 * when the account cannot be used, and otherwise tops the set up by weighted random draws over the
 * subscribed publishers. To do this it relies on the PublisherHas… checks and on
 * RandomPhotoFileName, which query the Upload, Download, Subscription and tag tables.
 * RecentDownloads and ResetPhotoSet call CurrentPhotoSet first, so reading the set also fills or
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using MySql.Data.MySqlClient;
using renneTo;
using System.Web.Configuration;

/// <summary>
/// Photo Database
/// </summary>
public class PhotoDB
{
    /// <summary>
    /// Passed to most of the data helpers this class builds (Upload, Download, PelsatecUser,
    /// Subscription, Payment). It stays null when the constructor cannot read it, until a caller
    /// assigns it through ConnectionString.
    /// </summary>
    private string connectionString;
    // One generator for every draw: generators made within the same clock tick repeat their choices.
    private static readonly Random random = new Random();
    /// <summary>
    /// Each method reads the field at the moment it builds its helpers, so a value set here applies
    /// to every helper created afterwards.
    /// </summary>
    public string ConnectionString
    {
        get { return connectionString; }
        set { connectionString = value; }
    }
    /// <summary>
    /// Reads the named connection string from web configuration. If the lookup throws, for example
    /// because the entry is absent and the indexer returns null, the exception is caught and
    /// connectionString stays null.
    /// </summary>
    public PhotoDB()
    {
        try
        {
            connectionString = System.Web.Configuration.WebConfigurationManager.ConnectionStrings["Pelsatec"].ConnectionString;
		}
        catch
        {
        }
    }

    /// <summary>
    /// Runs CurrentPhotoSet with reset set, which deletes the subscriber's current download rows
    /// and picks no replacements, so the next normal call builds a fresh set. An account in an
    /// error state gets the error announcements instead and nothing is reset.
    /// </summary>
    public void ResetPhotoSet(int subscriberID)
    {
        CurrentPhotoSet(subscriberID, true);
    }

    /// <summary>
    /// Calls CurrentPhotoSet first so the set is filled before it is read. It then returns the
    /// Upload behind each download that GetCurrentDownloads reports when given 1 as its second
    /// argument, the slot the other overload fills with a day count.
    /// </summary>
    public Upload [] RecentDownloads(int subscriberID)
    {
        CurrentPhotoSet(subscriberID);
        Upload uploadDBer = new Upload(connectionString);
        List<Upload> list = new List<Upload>();
        foreach (Download currentDownload in new Download(connectionString).GetCurrentDownloads(subscriberID, 1))
        {
            // Find returns null when that publisher no longer has the filename. Such downloads are
            // skipped, so the array can be shorter than the set.
            Upload found = uploadDBer.Find(currentDownload.PublisherID, currentDownload.Filename);
            if (found != null)
                list.Add(found);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Works like the other overload, but the window is the number of whole days since `since`, and
    /// collection stops once `limit` uploads have been gathered.
    /// </summary>
    public Upload [] RecentDownloads(int subscriberID, DateTime since, int limit)
    {
        // TimeSpan.Days truncates: a `since` of 3 days 20 hours ago gives 3, and a `since` in the
        // future gives a negative count.
        int daysAgo = DateTime.Now.Subtract(since).Days;
        CurrentPhotoSet(subscriberID);
        Upload uploadDBer = new Upload(connectionString);
        List<Upload> list = new List<Upload>();
        foreach (Download currentDownload in new Download(connectionString).GetCurrentDownloads(subscriberID, daysAgo))
        {
            // After the limit is reached, the remaining downloads are still enumerated but not
            // looked up. A limit of 0 or less returns an empty array.
            if (list.Count < limit)
            {
                Upload found = uploadDBer.Find(currentDownload.PublisherID, currentDownload.Filename);
                if (found != null)
                    list.Add(found);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Builds or returns the set without resetting it.
    /// </summary>
    public Photo [] CurrentPhotoSet(int subscriberID)
    {
        return CurrentPhotoSet(subscriberID, false);
    }

    /// <summary>
    /// Returns the subscriber's photo set, writing new Download rows when it is short. The order of
    /// steps matters. Error states are checked before reset, and reset returns before any filling.
    /// Downloads whose upload has vanished are dropped from the list before counting, so they count
    /// neither toward the target size nor toward the advertisement cap.
    /// </summary>
    private Photo [] CurrentPhotoSet(int subscriberID, bool reset)
    {
        // hit the database once to try and avoid code timeouts
        new SubscriptionTag().DBCount(string.Empty);
        new Tagging().DBCount(string.Empty);

        // percentage of matches to show Advertisements
        double ttlPercent = 0.1;

        // how many different slides to show
        int numSlides = 5;
        if (WebConfigurationManager.AppSettings["NowPlayingSetSize"] != null)
            int.TryParse(WebConfigurationManager.AppSettings["NowPlayingSetSize"], out numSlides);
        // how many times to display a slide
        int numLoops = (int)Math.Round((double)PhotosAvailableToSubscriber(subscriberID) / 365);
        if (numLoops < 2)
            numLoops = 2;
        int slidesPerLoop = 5;
        // Target size of the set: 3 loops give 15 slides, and the minimum of 2 loops gives 10.
        numSlides = slidesPerLoop * numLoops;

        PelsatecUser subscriber = new PelsatecUser(connectionString).DBFind(subscriberID);

        // The advertisement cap is 10% of the target, truncated: 15 slides give (int)1.5 = 1, and
        // 10 slides give 1. A paid-up subscriber's cap becomes 0, which also keeps advertiser
        // subscriptions from being added below.
        int ttlAdv = (int)(numSlides * ttlPercent);
        if (new Payment(connectionString).PaidUp(subscriber))
            ttlAdv = 0;

        //get list of photos the subscriber currently has
        List<Download> currentDownload = new Download(connectionString).GetCurrentDownloads(subscriberID, slidesPerLoop);

        // These checks come before the reset branch. An account with a blank email, a failed
        // email, or an initial password still unchanged after ResetPasswordExpires gets the error
        // announcements, even when called from ResetPhotoSet.
        if (subscriber.EmailAddress == String.Empty)
            return SetUpErrorMessage("BlankEmailAddress.gif", subscriberID);
        if(subscriber.EmailFailed)
            return SetUpErrorMessage("EmailFailed.gif", subscriberID);
        if (subscriber.Password == "INVALID PASSWORD - must be set by user" && subscriber.ResetPasswordExpires < DateTime.Today)
            return SetUpErrorMessage("ExpiredInitialPassword.gif", subscriberID);

        // Each current row is deleted from the database and an empty array is returned. Nothing
        // new is picked on this path.
        if (reset)
        {
            foreach (Download download in currentDownload)
            {
                download.DBDelete();
            }
            currentDownload.Clear();
            return new Photo[0];
        }

        // Walks backwards so that RemoveAt does not shift items not yet visited. Rows are only
        // dropped from the list here, not deleted from the database.
        for (int i = currentDownload.Count - 1; i >= 0; i--)
        {
            Upload upload = new Upload(connectionString).Find(currentDownload[i].PublisherID, currentDownload[i].Filename);
            if (upload == null)
                currentDownload.RemoveAt(i);
        }

        int currentAdvCount = 0;
        // Counts advertiser photos already in the set, so that ttlAdv limits existing and newly
        // drawn advertisements together.
        foreach (Download download in currentDownload)
        {
            PelsatecUser publisher = new PelsatecUser(connectionString).DBFind(download.PublisherID);
            if (publisher.UserType == (int)PelsatecUser.UserTypes.Advertiser)
                currentAdvCount++;
        }

        //If the subscriber already has enough photos, we're done, show those
        if (currentDownload.Count >= numSlides)
        {
            // A full set is returned as it stands and no new rows are written.
            return DownloadPhotos(currentDownload.ToArray());
        }

        List<Subscription> subscriptions = new List<Subscription>();
        // The subscriber's own subscriptions always take part. Advertiser subscriptions from
        // GetAdvertizers are added only while the cap still has room.
        subscriptions.AddRange(new Subscription(connectionString).Find(subscriberID));

        // get a list of administrative subscriptions (advertizers)
        if (ttlAdv > 0 && currentAdvCount < ttlAdv)
            subscriptions.AddRange(new Subscription(connectionString).GetAdvertizers(subscriberID));

        // if can't find any subscriptions to work with, drop out
        if (subscriptions.Count <= 0)
        {
            // With no subscriptions the existing downloads are returned, possibly fewer than
            // numSlides.
            return DownloadPhotos(currentDownload.ToArray());
        }

        // no publisher cycle dates set yet--enforce them now
        bool setCycleDates = false;
        // Any cycle date still at DateTime.MinValue is set to now, and the subscriber is saved
        // once if any changed. The PublisherHas… checks below compare download dates against these
        // values.
        if (subscriber.NormalCycleDate == DateTime.MinValue)
        {
            subscriber.NormalCycleDate = DateTime.Now;
            setCycleDates = true;
        }
        if (subscriber.PriorityCycleDate == DateTime.MinValue)
        {
            subscriber.PriorityCycleDate = DateTime.Now;
            setCycleDates = true;
        }
        if (subscriber.ThemeCycleDate == DateTime.MinValue)
        {
            subscriber.ThemeCycleDate = DateTime.Now;
            setCycleDates = true;
        }
        if (setCycleDates)
            subscriber.DBSave();
 
        // Builds a weighted lottery with one entry per ticket, each naming a publisher and which
        // kind of photo to draw. A priority subscription (weight 3) whose publisher has unseen,
        // not-yet-seen-this-cycle and seen-this-cycle photos adds 9 + 6 + 3 = 18 entries. A
        // collection publisher with only unseen photos adds 3.
        List<PublishingSet> publishingSet = new List<PublishingSet>();
        foreach (Subscription subscription in subscriptions)
        {
            // set the weighting to a default of 1
            int weighting = 1;
            // publishers other than advertizers and user type 1 are weighted 2
            PelsatecUser publisher = new PelsatecUser(connectionString).DBFind(subscription.PublisherID);
            // A subscription whose publisher cannot be found adds no entries.
            if (publisher != null)
            {
                // Priority overrides the type weighting, so a priority subscription gets weight 3
                // even for a collection or advertiser publisher.
                if (publisher.UserType != (int)PelsatecUser.UserTypes.Collection && publisher.UserType != (int)PelsatecUser.UserTypes.Advertiser)
                    weighting = 2;

                // publisher is high priority, weight them up more than normals
                if (subscription.Priority)
                    weighting = 3;

                // add photos of the publisher
                // unseen three each
                if (PublisherHasUnseenPhotosForSubscriber(publisher, subscriberID))
                    for (int i = 0; i < (3 * weighting); i++)
                        publishingSet.Add(new PublishingSet(publisher.UserID, PublishingSet.PhotoSet.Unseen));
                // not yet seen this cycle two each
                if (PublisherHasPhotosForSubscriberNotSeenThisCycle(publisher, subscriber, subscription.Priority))
                    for (int i = 0; i < (2 * weighting); i++)
                        publishingSet.Add(new PublishingSet(publisher.UserID, PublishingSet.PhotoSet.NotSeenInCycle));
                // seen one each
                if (PublisherHasPhotosForSubscriberSeenThisCycle(publisher, subscriber, subscription.Priority))
                    for (int i = 0; i < (1 * weighting); i++)
                        publishingSet.Add(new PublishingSet(publisher.UserID, PublishingSet.PhotoSet.SeenInCycle));
            }
        }

        // Used only to pick entries from publishingSet. The filename draw inside
        // RandomPhotoFileName uses the shared static generator instead.
        Random rand = new Random();

        //get some random days to use-for old photos
        DateTime day = DateTime.Today;
        // Together with `day`, dates new rows in groups of numLoops. With numLoops 3, the first
        // three new downloads are dated today, the next three yesterday, then two days ago, and so
        // on.
        int loop = numLoops;

        // now that we have a good (hopefully) list of photos from which to choose
        // randomly pick until we get enough
        if (publishingSet.Count > 0)
        {
            // At most numSlides attempts are made and each adds at most one photo, so the set can
            // stay short when draws keep failing.
            for (int i = 0; i < numSlides && currentDownload.Count < numSlides; i++)
            {
                // try 5 times to get a new filename from the publisher in the chosen set, if cannot find any move on
                string filename = null;
                // Up to five draws per slide. A null from RandomPhotoFileName ends this slide's
                // draws at once. A duplicate, or an advertiser photo over the cap, sets filename
                // to null and draws again.
                for (int times = 0; times < 5 && filename == null; times++)
                {
                    PublishingSet setToUse = publishingSet[rand.Next(publishingSet.Count)];
                    filename = RandomPhotoFileName(setToUse, subscriberID);
                    // if returned a null, no photos from that publisher, give up on this slide
                    if (filename == null)
                        break;
                    // compare to the current downloads
                    foreach (Download currentDownloaded in currentDownload)
                    {
                        // Duplicates are matched on filename only, so the same filename from a
                        // different publisher also counts as already present.
                        if (currentDownloaded.Filename == filename)
                            filename = null;
                    }

                    // Looks up the drawn entry's publisher so its type can be tested against the
                    // advertiser cap.
                    PelsatecUser findPublisher = new PelsatecUser(connectionString).FindByID(setToUse.PublisherID);
                    // enforce no more than ttlAdv == advertisers; a rejected duplicate takes no slot
                    if (filename != null && findPublisher.UserType == (int)PelsatecUser.UserTypes.Advertiser)
                    {
                        // currentAdvCount has the current total, we want to check this filename before the move
                        if (currentAdvCount < ttlAdv)
                            currentAdvCount++;
                        else
                        {
                            // Over the cap, this draw is discarded and the next try picks another
                            // entry, if tries remain.
                            filename = null;
                            continue;
                        }
                    }

                    // if found a good filename, save it to the database and loop again
                    if (filename != null)
                    {
                        // Once saved, the new row joins currentDownload, so later draws treat its
                        // filename as a duplicate.
                        Download newDownload = new Download(connectionString);
                        // The rollover happens before dating, so each group of numLoops rows
                        // shares one date before `day` moves back by one.
                        if (loop <= 0)
                        {
                            loop = numLoops;
                            day = day.AddDays(-1);
                        }
                        newDownload.DownloadDate = day;
                        loop--;
                        newDownload.Filename = filename;
                        newDownload.PublisherID = setToUse.PublisherID;
                        newDownload.SubscriberID = subscriberID;
                        currentDownload.Add(newDownload);
                        // Each row is saved as soon as it is chosen, so picks made before a later
                        // failure stay in the database.
                        newDownload.DBSave();
                    }
                }
            }
        }
        // Returns existing and new downloads together. DownloadPhotos leaves out any whose upload
        // cannot be found.
        return DownloadPhotos(currentDownload.ToArray());
    }

    /// <summary>
    /// Replaces the window's downloads with error announcements. Every row with a nonzero publisher
    /// is deleted, and publisher-0 rows are kept. Then the general announcement and the specific
    /// error image are ensured for publisher 0. Because AssureDownload skips pairs already present,
    /// repeated calls do not add second copies within the window.
    /// </summary>
    private Photo[] SetUpErrorMessage(string errorType, int subscriberID)
    {
        //clear current list of everything but system announcements
        List<Download> todaysDownload = new Download(connectionString).GetCurrentDownloads(subscriberID, 1);
        // Walks backwards for the same RemoveAt reason as in CurrentPhotoSet. Each removed row is
        // also deleted from the database.
        for (int i = todaysDownload.Count - 1; i >= 0; i--)
        {
            if (todaysDownload[i].PublisherID != 0)
            {
                todaysDownload[i].DBDelete();
                todaysDownload.RemoveAt(i);
            }
        }

        // When both rows are new, the general announcement is added before the specific error
        // image.
        AssureDownload(0, "ErrorAnnouncement.gif", subscriberID, todaysDownload);
        AssureDownload(0, errorType, subscriberID, todaysDownload);
        // Each announcement appears only if an Upload exists for publisher 0 under that filename.
        return DownloadPhotos(todaysDownload.ToArray());
    }

    //Create a download from a filename, and add it to the todaysDownload List
    private void AssureDownload(int publisherID, string fileNm, int subscriberID, List<Download> todaysDownload)
    {
        // A row is saved and appended only when the publisher and filename pair is missing from
        // the list.
        if (FoundFileName(publisherID, fileNm, todaysDownload) == false)
        {
            // The row is dated today, whatever window the list was read with.
            Download download = new Download();

            download.DownloadDate = DateTime.Today;
            download.Filename = fileNm;
            download.PublisherID = publisherID;
            download.SubscriberID = subscriberID;
            download.DBSave();
            todaysDownload.Add(download);
        }
    }

    /// <summary>
    /// Linear search matching both publisher and filename. An empty list returns false.
    /// </summary>
    private bool FoundFileName(int _publisherID, string _filename, List<Download> todaysDownload)
    {
        foreach (Download download in todaysDownload)
        {
            if (download.PublisherID == _publisherID && download.Filename == _filename)
                return true;
        }
        return false;
    }

    //return random file name from given parameters
    //returns null if no photo is found in the set
    internal string RandomPhotoFileName(PublishingSet setToUse, int subscriberID)
    {
        // Draws one filename of the entry's publisher for this subscriber. Each kind of set runs
        // three queries and pools their results before a single random pick. The first finds
        // uploads carrying a tag the subscription follows. The second finds uploads with no
        // tagging row when the subscription follows Tag.UNTAGGED_ID. The third finds uploads with
        // no tagging row when the subscription has no tags.
        new SubscriptionTag().DBCount(string.Empty);
        new Tagging().DBCount(string.Empty);

        List<string> fileNameList = new List<string>();
        PelsatecUser subscriber = new PelsatecUser(connectionString);
        subscriber = subscriber.DBFind(subscriberID);

        // Only NotSeenInCycle, SeenInCycle and Unseen are handled. Any other value leaves the list
        // empty and returns null.
        switch (setToUse.Set)
        {
            // DECISIONS
            case PublishingSet.PhotoSet.NotSeenInCycle:
                // tag subscription
                MySqlParameter[] downloadCycleParams = { 
                                new MySqlParameter("?cycleDate", subscriber.NormalCycleDate),
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID)
                            };

                // Every query in this case compares against NormalCycleDate. Results are pooled
                // with repeats, so an upload matching two followed tags, or downloaded twice
                // before the cycle date, appears twice and is twice as likely to be drawn.
                string query = @"
                                INNER JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                                INNER JOIN Tagging ON Tagging.TagID = SubscriptionTag.TagID
                                INNER JOIN Upload ON Upload.UploadID = Tagging.UploadID AND Upload.UserID = Subscription.PublisherID
                                INNER JOIN Download ON Download.Filename = Upload.Filename 
                                    AND Download.SubscriberID = Subscription.SubscriberID
	                                AND Download.DownloadDate < ?cycleDate";

                string whereClause = "WHERE Subscription.PublisherID = ?publisherID AND Subscription.SubscriberID = ?subscriberID";

                foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadCycleParams))
                {
                    fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                }

                //and again for untagged
                query = @"
                            INNER JOIN Upload ON Upload.UserID = Subscription.PublisherID
                            LEFT JOIN Tagging on Tagging.UploadID = Upload.UploadID
                            LEFT JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            INNER JOIN Download ON Download.Filename = Upload.Filename 
		                                AND Download.SubscriberID = Subscription.SubscriberID
	                                    AND Download.DownloadDate < ?cycleDate";

                // The LEFT JOIN to Tagging with Tagging.UploadID IS NULL keeps uploads that have
                // no tagging row. These count only when the subscription follows Tag.UNTAGGED_ID.
                whereClause = @"WHERE Subscription.PublisherID = ?publisherID
                                AND Subscription.SubscriberID = ?subscriberID
                                AND Tagging.UploadID IS NULL
                                AND SubscriptionTag.TagID = ?untaggedID";

                MySqlParameter[] downloadCycleUntaggedParams = { 
                                new MySqlParameter("?cycleDate", subscriber.NormalCycleDate),
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID),
                                new MySqlParameter("?untaggedID", Tag.UNTAGGED_ID)
                            };

                foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadCycleUntaggedParams))
                {
                    fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                }

                //and again for no tags at all
                query = @"
                            INNER JOIN Upload ON Upload.UserID = Subscription.PublisherID
                            INNER JOIN Download ON Download.Filename = Upload.Filename 
                              AND Download.SubscriberID = Subscription.SubscriberID
	                                AND Download.DownloadDate < ?cycleDate
                            LEFT JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            LEFT JOIN Tagging on Tagging.UploadID = Upload.UploadID";

                // A subscription with no tag rows at all (SubscriptionTag.SubscriptionID IS NULL)
                // still receives only uploads that have no tagging row.
                whereClause = @"WHERE Subscription.PublisherID = ?publisherID
                                AND Subscription.SubscriberID = ?subscriberID
                                AND SubscriptionTag.SubscriptionID IS NULL
                                AND Tagging.UploadID IS NULL";

                MySqlParameter[] downloadCycleNoTagParams = { 
                                new MySqlParameter("?cycleDate", subscriber.NormalCycleDate),
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID)
                            };

                foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadCycleNoTagParams))  
                {
                    fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                }

                break;

            case PublishingSet.PhotoSet.SeenInCycle:
                // When NormalCycleDate is DateTime.MaxValue, no query runs, the list stays empty
                // and null is returned.
                if (subscriber.NormalCycleDate < DateTime.MaxValue)
                {
                    // tag subscription
                    MySqlParameter[] downloadCycleParamsB = { 
                                        new MySqlParameter("?cycleDate", subscriber.NormalCycleDate),
                                        new MySqlParameter("?publisherID", setToUse.PublisherID),
                                        new MySqlParameter("?subscriberID", subscriber.UserID)
                                    };

                    // Seen this cycle means a download on or after NormalCycleDate, the mirror of
                    // the < comparison used for NotSeenInCycle.
                    query = @"
                                INNER JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                                INNER JOIN Tagging ON Tagging.TagID = SubscriptionTag.TagID
                                INNER JOIN Upload ON Upload.UploadID = Tagging.UploadID AND Upload.UserID = Subscription.PublisherID
                                INNER JOIN Download ON Download.Filename = Upload.Filename 
                                    AND Download.SubscriberID = Subscription.SubscriberID
	                                AND Download.DownloadDate >= ?cycleDate";

                    whereClause = "WHERE Subscription.PublisherID = ?publisherID AND Subscription.SubscriberID = ?subscriberID";

                    foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadCycleParamsB))
                    {
                        fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                    }

                    //and again for untagged
                    query = @"
                            INNER JOIN Upload ON Upload.UserID = Subscription.PublisherID
                            LEFT JOIN Tagging on Tagging.UploadID = Upload.UploadID
                            LEFT JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            INNER JOIN Download ON Download.Filename = Upload.Filename 
		                                AND Download.SubscriberID = Subscription.SubscriberID
	                                    AND Download.DownloadDate >= ?cycleDate";

                    whereClause = @"WHERE Subscription.PublisherID = ?publisherID
                                AND Subscription.SubscriberID = ?subscriberID
                                AND Tagging.UploadID IS NULL
                                AND SubscriptionTag.TagID = ?untaggedID";

                    MySqlParameter[] downloadCycleParamsC = { 
                                new MySqlParameter("?cycleDate", subscriber.NormalCycleDate),
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID),
                                new MySqlParameter("?untaggedID", Tag.UNTAGGED_ID)
                            };

                    foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadCycleParamsC))
                    {
                        fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                    }

                    //and again for no tags at all
                    query = @"
                            INNER JOIN Upload ON Upload.UserID = Subscription.PublisherID
                            INNER JOIN Download ON Download.Filename = Upload.Filename 
                              AND Download.SubscriberID = Subscription.SubscriberID
	                                AND Download.DownloadDate >= ?cycleDate
                            LEFT JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            LEFT JOIN Tagging on Tagging.UploadID = Upload.UploadID";

                    whereClause = @"WHERE Subscription.PublisherID = ?publisherID
                                AND Subscription.SubscriberID = ?subscriberID
                                AND SubscriptionTag.SubscriptionID IS NULL
                                AND Tagging.UploadID IS NULL";

                    MySqlParameter[] downloadCycleParamsD = { 
                                new MySqlParameter("?cycleDate", subscriber.NormalCycleDate),
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID)
                            };

                    foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadCycleParamsD))
                    {
                        fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                    }
                }
                break;

            // The LEFT JOIN to Download with Download.DownloadID IS NULL keeps uploads this
            // subscriber has no download row for at any date. No cycle date applies.
            case PublishingSet.PhotoSet.Unseen:
                // tag subscription
                query = @"
                            INNER JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            INNER JOIN Tagging ON Tagging.TagID = SubscriptionTag.TagID
                            INNER JOIN Upload ON Upload.UploadID = Tagging.UploadID AND Upload.UserID = Subscription.PublisherID
                            LEFT JOIN Download ON Download.Filename = Upload.Filename 
                                AND Download.SubscriberID = Subscription.SubscriberID";

                whereClause = @"WHERE Subscription.PublisherID = ?publisherID 
                                AND Subscription.SubscriberID = ?subscriberID
                                AND Download.DownloadID IS NULL";

                MySqlParameter[] downloadParams = { 
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID)
                            };

                foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadParams))
                {
                    fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                }

                //and again for untagged
                query = @"
                            INNER JOIN Upload ON Upload.UserID = Subscription.PublisherID
                            LEFT JOIN Tagging on Tagging.UploadID = Upload.UploadID
                            LEFT JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            LEFT JOIN Download ON Download.Filename = Upload.Filename 
	                                    AND Download.SubscriberID = Subscription.SubscriberID";

                whereClause = @"WHERE Subscription.PublisherID = ?publisherID
                            AND Subscription.SubscriberID = ?subscriberID
                            AND Tagging.UploadID IS NULL
                            AND Download.DownloadID IS NULL
                            AND SubscriptionTag.TagID = ?untaggedID";

                MySqlParameter[] downloadUntaggedParams = { 
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID),
                                new MySqlParameter("?untaggedID", Tag.UNTAGGED_ID)
                            };

                foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadUntaggedParams))
                {
                    fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                }

                // and again for no tags at all
                query = @"
                            INNER JOIN Upload ON Upload.UserID = Subscription.PublisherID
                            LEFT JOIN Download ON Download.Filename = Upload.Filename 
                              AND Download.SubscriberID = Subscription.SubscriberID
                            LEFT JOIN SubscriptionTag ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                            LEFT JOIN Tagging on Tagging.UploadID = Upload.UploadID";

                whereClause = @"WHERE Subscription.PublisherID = ?publisherID
                            AND Subscription.SubscriberID = ?subscriberID
                            AND SubscriptionTag.SubscriptionID IS NULL
                            AND Download.DownloadID IS NULL
                            AND Tagging.UploadID IS NULL";

                MySqlParameter[] downloadNoTagParams = { 
                                new MySqlParameter("?publisherID", setToUse.PublisherID),
                                new MySqlParameter("?subscriberID", subscriber.UserID)
                            };

                foreach (MySqlObject obj in new Subscription(connectionString).DBFind("Upload.Filename", query, whereClause, string.Empty, downloadNoTagParams)) 
                {
                    fileNameList.Add((string)obj.GetAdditionalColumn("Filename", string.Empty));
                }
                break;
        }

        // The static generator is shared by every instance, and System.Random is not thread-safe,
        // so draws are serialized under the lock.
        if (fileNameList.Count > 0)
        {
            lock (random)
                return fileNameList[random.Next(fileNameList.Count)];
        }
        // A null tells CurrentPhotoSet to stop drawing for the current slide.
        return null;
    }

    /// <summary>
    /// Picks a filename with direct SQL and no tag rules. NotSeenInCycle uses downloads before
    /// NormalCycleDate, or every upload of the publisher when that date is DateTime.MaxValue.
    /// SeenInCycle uses downloads on or after it, returning null at MaxValue. Unseen uses uploads
    /// with no download row for the subscriber.
    /// </summary>
    private string OLDRandomPhotoFileName(PublishingSet setToUse, int subscriberID)
    {
        MySqlConnection cnxn = new MySqlConnection(connectionString);
        MySqlCommand cmd = new MySqlCommand("", cnxn);

        PelsatecUser subscriber = new PelsatecUser(connectionString);
        // Only the two cycle cases load the subscriber. Unseen binds subscriberID directly.
        switch (setToUse.Set)
        {
            // DECISIONS
            case PublishingSet.PhotoSet.NotSeenInCycle:
                // need to know subscriber's normal cycle date
                subscriber = subscriber.DBFind(subscriberID);
                if (subscriber.NormalCycleDate < DateTime.MaxValue)
                {
                    cmd.CommandText = @"SELECT upload.Filename 
                        FROM upload,download 
                        WHERE upload.Filename = download.Filename 
                        AND upload.UserID = download.PublisherID 
                        AND download.SubscriberID = ?subscriberID 
                        AND upload.UserID = ?publisherID 
                        AND download.downloadDate < ?cycleDate";

                    cmd.Parameters.Add(new MySqlParameter("?subscriberID", subscriber.UserID));
                    cmd.Parameters.Add(new MySqlParameter("?publisherID", setToUse.PublisherID));
                    cmd.Parameters.Add(new MySqlParameter("?cycleDate", subscriber.NormalCycleDate));
                }
                else
                {
                    cmd.CommandText = @"SELECT upload.Filename 
                        FROM upload 
                        WHERE upload.UserID = ?publisherID";
                    cmd.Parameters.Add(new MySqlParameter("?publisherID", setToUse.PublisherID));
                }
                break;
            case PublishingSet.PhotoSet.SeenInCycle:
                // need to know subscriber's normal cycle date
                subscriber = subscriber.DBFind(subscriberID);
                if (subscriber.NormalCycleDate < DateTime.MaxValue)
                {
                    cmd.CommandText = @"SELECT upload.Filename 
                        FROM upload,download 
                        WHERE upload.Filename = download.Filename 
                        AND upload.UserID = download.PublisherID 
                        AND download.SubscriberID = ?subscriberID 
                        AND upload.UserID = ?publisherID 
                        AND download.downloadDate >= ?cycleDate";
                    cmd.Parameters.Add(new MySqlParameter("?subscriberID", subscriber.UserID));
                    cmd.Parameters.Add(new MySqlParameter("?publisherID", setToUse.PublisherID));
                    cmd.Parameters.Add(new MySqlParameter("?cycleDate", subscriber.NormalCycleDate));
                }
                else
                {
                    // this case should only happen during setup. no photos ever been seen
                    // return something to prevent a run-away...
                    return null;
                }
                break;
            case PublishingSet.PhotoSet.Unseen:
                cmd.CommandText = @"SELECT upload.Filename 
                    FROM upload LEFT OUTER JOIN download 
                        ON upload.Filename = download.Filename 
                        AND upload.UserID = download.PublisherID 
                        AND download.SubscriberID = ?subscriberID 
                    WHERE (download.SubscriberID IS NULL) AND upload.UserID = ?publisherID";
                cmd.Parameters.Add(new MySqlParameter("?subscriberID", subscriberID));
                cmd.Parameters.Add(new MySqlParameter("?publisherID", setToUse.PublisherID));
                break;
        }

        List<string> fileNameList = new List<string>();

        try
        {
            // MySqlException is rethrown as ApplicationException "Data error.". The finally block
            // closes the connection on every path, including the returns inside the try.
            cnxn.Open();

            MySqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // Only the first column of each row is read.
                fileNameList.Add((string)reader[0]);
            }
            reader.Close();

            if (fileNameList.Count > 0)
            {
                lock (random)
                    return fileNameList[random.Next(fileNameList.Count)];
            }
            return null;
        }
        catch (MySqlException)
        {
            throw new ApplicationException("Data error.");
        }
        finally
        {
            cnxn.Close();
        }
    }

    //Create a photo set to be downloaded with 'caption,by,from'
    private static Photo[] DownloadPhotos(Download[] currentDownload)
    {
        // Builds one Photo for each download whose Upload still exists, using that download's own
        // ConnectionString. Missing uploads are skipped, so the result can be shorter than the
        // input.
        List<Photo> photoSet = new List<Photo>();

        foreach (Download download in currentDownload)
        {
            //Do normal photo
            Upload upload = new Upload(download.ConnectionString).Find(download.PublisherID, download.Filename);
            if (upload != null)
            {
                PelsatecUser pub = new PelsatecUser(download.ConnectionString).DBFind(download.PublisherID);
                Photo photo = new Photo();
                photo.By = upload.ByLine;
                // The path is the uploader's user ID, a backslash, then the filename: user 42 with
                // beach.jpg gives 42\beach.jpg.
                photo.Filename = upload.UserID + "\\" + upload.Filename;
                // The publisher's public name is looked up separately for each download.
                photo.From = pub.PublicName;
                photo.Caption = upload.Description;
                photoSet.Add(photo);
            }
        }

        return photoSet.ToArray();
    }

    /// <summary>
    /// Sums three counts. The first counts tagging rows under tags the subscriber's subscriptions
    /// follow. The second counts uploads of publishers on subscriptions without tags. The third
    /// counts uploads with no tagging row where the subscription follows Tag.UNTAGGED_ID.
    /// CurrentPhotoSet divides the total by 365 to size the set.
    /// </summary>
    public int PhotosAvailableToSubscriber(int subscriberID)
    {
        Subscription db = new Subscription(connectionString);

        // tag subscription

        long tagged = db.DBCount(@"LEFT JOIN SubscriptionTag 
	                ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                LEFT JOIN Tagging
	                ON SubscriptionTag.TagID = Tagging.TagID
                WHERE subscription.subscriberid = ?subscriberID
                AND UploadID IS NOT NULL",
                    new MySqlParameter("?subscriberID", subscriberID));

        long noTags = db.DBCount(@"LEFT JOIN SubscriptionTag 
	                ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                INNER JOIN Upload
	                ON Subscription.PublisherID = Upload.UserID
                WHERE subscription.subscriberid = ?subscriberID
                AND SubscriptionTag.SubscriptionID IS NULL",
                    new MySqlParameter("?subscriberID", subscriberID));

        // and again for untagged
        long untagged = db.DBCount(@"LEFT JOIN SubscriptionTag 
	                ON SubscriptionTag.SubscriptionID = Subscription.SubscriptionID
                INNER JOIN Upload
	                ON Subscription.PublisherID = Upload.UserID
                LEFT JOIN Tagging
	                ON Upload.UploadID = Tagging.UploadID
                WHERE subscription.subscriberid = ?subscriberID
                AND SubscriptionTag.TagID = ?untaggedID
                AND Tagging.UploadID IS NULL",
                    new MySqlParameter("?subscriberID", subscriberID),
                    new MySqlParameter("?untaggedID", Tag.UNTAGGED_ID));

        // For example, 500 tagged plus 200 from tagless subscriptions plus 30 untagged gives 730,
        // which CurrentPhotoSet turns into 730 / 365 = 2 loops.
        return (int)(tagged + noTags + untagged);
    }

    /// <summary>
    /// True when at least one of the subscriber's downloads from this publisher is dated on or
    /// after the chosen cycle date. A collection publisher uses ThemeCycleDate even on a priority
    /// subscription. Otherwise a priority subscription uses PriorityCycleDate and all others use
    /// NormalCycleDate.
    /// </summary>
    private bool PublisherHasPhotosForSubscriberSeenThisCycle(PelsatecUser publisher, PelsatecUser subscriber, bool priority)
    {
        MySqlConnection cnxn = new MySqlConnection(connectionString);
        MySqlCommand cmd = new MySqlCommand("", cnxn);

        DateTime cycleDate = subscriber.NormalCycleDate;
        if (priority)
            cycleDate = subscriber.PriorityCycleDate;
        if (publisher.UserType == (int)PelsatecUser.UserTypes.Collection)
            cycleDate = subscriber.ThemeCycleDate;

        // Downloads are joined to uploads on both filename and publisher, so a download whose
        // upload is gone is not counted.
        cmd.CommandText = @"SELECT COUNT('x') 
            FROM upload,download 
            WHERE upload.Filename = download.Filename 
            AND upload.UserID = download.PublisherID 
            AND download.SubscriberID = ?subscriberID 
            AND upload.UserID = ?publisherID 
            AND download.downloadDate >= ?cycleDate";

        cmd.Parameters.Add(new MySqlParameter("?subscriberID", subscriber.UserID));
        cmd.Parameters.Add(new MySqlParameter("?publisherID", publisher.UserID));
        cmd.Parameters.Add(new MySqlParameter("?cycleDate", cycleDate));

        try
        {
            cnxn.Open();
            // The COUNT result is read as a long, and any count above zero gives true.
            return ((long)cmd.ExecuteScalar() > 0);
        }
        catch (MySqlException)
        {
            throw new ApplicationException("Data error.");
        }
        finally
        {
            cnxn.Close();
        }
    }

    /// <summary>
    /// The mirror of the seen check, using &lt; with a cycle date chosen by the same rules. True
    /// when some download from this publisher predates that date.
    /// </summary>
    private bool PublisherHasPhotosForSubscriberNotSeenThisCycle(PelsatecUser publisher, PelsatecUser subscriber, bool priority)
    {
        MySqlConnection cnxn = new MySqlConnection(connectionString);
        MySqlCommand cmd = new MySqlCommand("", cnxn);

        DateTime cycleDate = subscriber.NormalCycleDate;
        if (priority)
            cycleDate = subscriber.PriorityCycleDate;
        if (publisher.UserType == (int)PelsatecUser.UserTypes.Collection)
            cycleDate = subscriber.ThemeCycleDate;

        cmd.CommandText = @"SELECT COUNT('x') 
            FROM upload,download 
            WHERE upload.Filename = download.Filename 
            AND upload.UserID = download.PublisherID 
            AND download.SubscriberID = ?subscriberID 
            AND upload.UserID = ?publisherID 
            AND download.downloadDate < ?cycleDate";

        cmd.Parameters.Add(new MySqlParameter("?subscriberID", subscriber.UserID));
        cmd.Parameters.Add(new MySqlParameter("?publisherID", publisher.UserID));
        cmd.Parameters.Add(new MySqlParameter("?cycleDate", cycleDate));

        try
        {
            cnxn.Open();
            return ((long)cmd.ExecuteScalar() > 0);
        }
        catch (MySqlException)
        {
            throw new ApplicationException("Data error.");
        }
        finally
        {
            cnxn.Close();
        }
    }

    /// <summary>
    /// True when the publisher has at least one upload with no download row for this subscriber, at
    /// any date.
    /// </summary>
    private bool PublisherHasUnseenPhotosForSubscriber(PelsatecUser publisher, int subscriberID)
    {
        MySqlConnection cnxn = new MySqlConnection(connectionString);
        MySqlCommand cmd = new MySqlCommand(@"SELECT COUNT('x')
            FROM upload LEFT OUTER JOIN download 
                ON upload.Filename = download.Filename 
                AND upload.UserID = download.PublisherID 
                AND download.SubscriberID = ?subscriberID 
            WHERE (download.SubscriberID IS NULL) AND upload.UserID = ?publisherID", cnxn);
        cmd.Parameters.Add(new MySqlParameter("?subscriberID", subscriberID));
        cmd.Parameters.Add(new MySqlParameter("?publisherID", publisher.UserID));

        // Allows this command 60 seconds before it times out.
        cmd.CommandTimeout = 60;

        try
        {
            cnxn.Open();
            return ((long)cmd.ExecuteScalar() > 0);
        }
        catch (MySqlException)
        {
            throw new ApplicationException("Data error.");
        }
        finally
        {
            cnxn.Close();
        }
    }

}
