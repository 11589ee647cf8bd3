/*
 * Represents a user's named tag and supplies the queries and page controls built on tags.
 * GetTagStates prunes the publisher's tags, repairs the SubscriptionTag table, then lists each of
 * the publisher's tags joined with one subscription's SubscriptionTag row. GetCountedTags counts
 * Tagging rows per tag through a raw query. AddTags turns those counts, plus a count of untagged
 * uploads, into a tag cloud of links or labels whose font size grows with each count.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using renneTo;
using MySql.Data.MySqlClient;

public class Tag : MySqlObject
{
    /// <summary>
    /// Name and ID of the pseudo-tag that AddTags shows for uploads with no Tagging row; its ID 0
    /// is what goes into the Tag query value.
    /// </summary>
    public static string UNTAGGED_NAME = "{untagged}";
    public static int UNTAGGED_ID = 0;

    public Tag() : base()
    {
        RegisterIDProperty("TagID");
    }


    public int TagID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, MethodBase.GetCurrentMethod());
        }
    }

    public int UserID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, MethodBase.GetCurrentMethod());
        }
    }

    public string TagName
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value, MethodBase.GetCurrentMethod());
        }
    }

    /// <summary>
    /// Returns an empty array rather than null when no subscription has the given ID.
    /// </summary>
    public Tag[] GetTagStates(int subscriptionID)
    {
        Subscription subscription = new Subscription().DBFind(subscriptionID);
        if (subscription == null)
            return new Tag[] { };
        return GetTagStates(subscription);
    }

    public Tag[] GetTagStates(Subscription subscription)
    {
        // Pruning and RepairTable run before the query, so every call on this path writes to the
        // database before reading.
        GetRidOfUnusedTags(subscription.PublisherID);
        new SubscriptionTag().RepairTable();
        List<Tag> retVal = new List<Tag>();
        Tag t = new Tag();
        // The left join keeps every tag of the publisher, even when this subscription has no
        // SubscriptionTag row for it; in that case the extra IsWanted column is NULL, because
        // MySQL arithmetic with NULL gives NULL.
        foreach (MySqlObject obj in t.DBFind("iswanted*if(iswanted,1,0) IsWanted", "LEFT JOIN SubscriptionTag ON Tag.TagID = SubscriptionTag.TagID AND SubscriptionTag.SubscriptionID = ?subscriptionID", "WHERE UserID=?publisherID", "ORDER BY TagName", new MySqlParameter("?publisherID", subscription.PublisherID), new MySqlParameter("?subscriptionID",subscription.SubscriptionID)))
        {
            retVal.Add((Tag)obj);
        }
        return retVal.ToArray();
    }

    private void GetRidOfUnusedTags(int userID)
    {
        // Reads each tag's Tagging count under the column name TagCount and deletes any tag whose
        // count reads as 0, with 0 also the fallback when the column is absent.
        Tag[] tags = GetCountedTags(userID,"TagCount");
        foreach (Tag t in tags)
        {
            if ((long)t.GetAdditionalColumn("TagCount", (long)0) == 0)
                t.DBDelete();
        }
    }

    public Tag[] GetCountedTags(int userID, string countColumnName)
    {
        List<Tag> retVal = new List<Tag>();
        // Backticks in countColumnName are doubled and the name is wrapped in backticks, so it
        // stays one quoted identifier, and a null name becomes empty. The inner join limits
        // results to tags with at least one Tagging row.
        string tql =
            "SELECT Tag.tagid as TagID, max(userid) as UserID," +
            "max(TagName) as TagName, count(*) as `" + (countColumnName ?? string.Empty).Replace("`", "``") + "`" +
            @"
            FROM Tag
            INNER JOIN Tagging ON Tagging.TagID = Tag.TagID
            WHERE userid= ?userid
            GROUP BY Tag.TagID
            ORDER BY Max(TagName)";
        foreach (DataRow dr in base.DBFindTable(tql, new MySqlParameter("?userid", userID)).Rows)
        {
            // Build<Tag> turns each row into a Tag; the count is later read back through
            // GetAdditionalColumn under the name given here.
            retVal.Add(Build<Tag>(dr));
        }
        return retVal.ToArray();
    }

    public void AddTags(int userID, Control tagControlContainer, string baseUrl, string separator)
    {
        // Starting at the opposite extremes lets the first count seen set both bounds.
        int minCount = int.MaxValue;
        int maxCount = int.MinValue;

        Tag[] tags = new Tag().GetCountedTags(userID, "TagCount");
        Upload u = new Upload();
        // Counts the user's uploads that have no Tagging row and are not blocked, treating a NULL
        // Blocked as not blocked.
        int untaggedCount =(int) u.DBCount(@"LEFT JOIN Tagging ON Upload.UploadID = Tagging.UploadID 
            WHERE Tagging.UploadID IS NULL
            AND UserID = ?userid AND (Blocked is NULL OR !Blocked)", new MySqlParameter("?userid",userID));
        // The untagged count joins the min/max range even when it is 0, which can lower minCount
        // and change every tag's size.
        if (untaggedCount < minCount)
            minCount = untaggedCount;
        if (untaggedCount > maxCount)
            maxCount = untaggedCount;
        foreach (Tag tag in tags)
        {
            // The count column comes back as a boxed long, so it is unboxed as long before being
            // narrowed to int.
            int count = (int)(long)tag.GetAdditionalColumn("TagCount", 0);
            if (count < minCount)
                minCount = count;
            if (count > maxCount)
                maxCount = count;
        }
        int maxSize = 24;
        int minSize = 6;
        foreach (Tag tag in tags)
        {
            int count = (int)(long)tag.GetAdditionalColumn("TagCount", 0);
            // Linear scale from 6 to 24 points using integer division: with counts from 2 to 10, a
            // count of 6 gets 6 + (4 × 18 / 8) = 15. When every count is equal the division is
            // skipped and each entry gets the midpoint, 15.
            int pointSize = (minSize + maxSize) / 2;
            if (maxCount != minCount)
                pointSize = minSize + ((count - minCount) * (maxSize - minSize) / (maxCount - minCount));
            Control lb;
            // A non-empty baseUrl gives a link that posts back to baseUrl with the tag's ID in the
            // Tag query value; an empty baseUrl gives a plain label.
            if (baseUrl != string.Empty)
            {
                LinkButton linkButton;
                lb = linkButton = new LinkButton();
                linkButton.Text = tag.TagName;
                linkButton.PostBackUrl = baseUrl + "?Tag=" + tag.TagID;
                linkButton.Font.Size = FontUnit.Point(pointSize);
                linkButton.Font.Names = new string[] { "Comic Sans MS", "Courier New", "Times New Roman" };
                linkButton.Font.Underline = false;
                linkButton.ForeColor = Color.Gray;
                // Prefixing the TagID keeps control IDs distinct within the container, since the
                // grouped query returns each TagID once.
                linkButton.ID = "lnkTag" + tag.TagID;
            }
            else
            {
                Label label;
                lb = label = new Label();
                label.Text = tag.TagName;
                label.Font.Size = FontUnit.Point(pointSize);
                label.Font.Names = new string[] { "Comic Sans MS", "Courier New", "Times New Roman" };
                label.Font.Underline = false;
                label.ForeColor = Color.Gray;
                label.ID = "lblTag" + tag.TagID;
            }
            tagControlContainer.Controls.Add(lb);
            // Each tag entry is followed by the separator and a non-breaking space; the untagged
            // entry added after the loop gets none.
            tagControlContainer.Controls.Add(new LiteralControl(separator + "&nbsp;"));

        }
        {

            // Shown only when at least one untagged upload exists, and sized on the same scale as
            // the tags.
            if (untaggedCount > 0)
            {
                int pointSize = (minSize + maxSize) / 2;
                if (maxCount != minCount)
                    pointSize = minSize + ((untaggedCount - minCount) * (maxSize - minSize) / (maxCount - minCount));
                Control lb;
                if (baseUrl != string.Empty)
                {
                    LinkButton linkButton;
                    lb = linkButton = new LinkButton();
                    linkButton.Text = UNTAGGED_NAME;
                    linkButton.PostBackUrl = baseUrl + "?Tag=" + UNTAGGED_ID;
                    linkButton.Font.Size = FontUnit.Point(pointSize);
                    linkButton.Font.Names = new string[] { "Comic Sans MS", "Courier New", "Times New Roman" };
                    linkButton.Font.Underline = false;
                    linkButton.ForeColor = Color.Gray;
                    linkButton.ID = "lnkTag" + UNTAGGED_ID;
                }
                else
                {
                    Label label;
                    lb= label = new Label();
                    label.Text = UNTAGGED_NAME;
                    label.Font.Size = FontUnit.Point(pointSize);
                    label.Font.Names = new string[] { "Comic Sans MS", "Courier New", "Times New Roman" };
                    label.Font.Underline = false;
                    label.ForeColor = Color.Gray;
                    label.ID = "lblTag" + UNTAGGED_ID;
                }
                tagControlContainer.Controls.Add(lb);
            }
        }
    }

}
