/*
 * Holds the groups that imported appointments can be assigned to: one per Outlook category plus a
 * single default group for the calendar being imported. SetDefaultGroup must run before GetGroup,
 * which picks a group from an appointment's category string and falls back to the default.
 * MapOutlookColorToColor converts Outlook's numeric category colour into the application's colour
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
    /// <summary>
    /// The fallback group, null until SetDefaultGroup is first called.
    /// </summary>
    private Group defaultGroup;

    public Group DefaultGroup
    {
        get
        {
            return this.defaultGroup;
        }
    }

    /// <summary>
    /// Removes the previous default before adding the new one, so successive calendars don't leave
    /// their groups in the list.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (this.Contains(this.defaultGroup))
        {
            this.Remove(this.defaultGroup);
        }
        this.defaultGroup = defaultGroup;
        this.Add(this.defaultGroup);
    }

    /// <summary>
    /// Maps each index from 0 to 25 to a fixed RGB triple. Any other value throws
    /// ArgumentOutOfRangeException, which propagates out of GetEvents because its category loop
    /// catches only COMException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case 0:
                return ColorHelper.RgbValuesToColor(224, 224, 224);
            case 1:
                return ColorHelper.RgbValuesToColor(74, 134, 232);
            case 2:
                return ColorHelper.RgbValuesToColor(67, 163, 108);
            case 3:
                return ColorHelper.RgbValuesToColor(146, 139, 202);
            case 4:
                return ColorHelper.RgbValuesToColor(224, 102, 102);
            case 5:
                return ColorHelper.RgbValuesToColor(240, 147, 91);
            case 6:
                return ColorHelper.RgbValuesToColor(248, 203, 173);
            case 7:
                return ColorHelper.RgbValuesToColor(255, 217, 102);
            case 8:
                return ColorHelper.RgbValuesToColor(107, 107, 107);
            case 9:
                return ColorHelper.RgbValuesToColor(76, 214, 73);
            case 10:
                return ColorHelper.RgbValuesToColor(118, 165, 175);
            case 11:
                return ColorHelper.RgbValuesToColor(118, 66, 102);
            case 12:
                return ColorHelper.RgbValuesToColor(171, 125, 66);
            case 13:
                return ColorHelper.RgbValuesToColor(39, 39, 39);
            case 14:
                return ColorHelper.RgbValuesToColor(41, 41, 41);
            case 15:
                return ColorHelper.RgbValuesToColor(42, 42, 42);
            case 16:
                return ColorHelper.RgbValuesToColor(43, 43, 45);
            case 17:
                return ColorHelper.RgbValuesToColor(76, 146, 47);
            case 18:
                return ColorHelper.RgbValuesToColor(173, 203, 170);
            case 19:
                return ColorHelper.RgbValuesToColor(169, 194, 225);
            case 20:
                return ColorHelper.RgbValuesToColor(164, 189, 156);
            case 21:
                return ColorHelper.RgbValuesToColor(93, 107, 139);
            case 22:
                return ColorHelper.RgbValuesToColor(227, 255, 175);
            case 23:
                return ColorHelper.RgbValuesToColor(195, 255, 255);
            case 24:
                return ColorHelper.RgbValuesToColor(154, 195, 222);
            case 25:
                return ColorHelper.RgbValuesToColor(227, 175, 210);
            default:
                throw new ArgumentOutOfRangeException("outlookColor", "outlookColor is outside range");
        }
    }

    /// <summary>
    /// Only the first comma-separated category is used, trimmed and compared case-sensitively with
    /// DisplayName, so "Red, Blue" looks up "Red". An empty string or an unmatched name returns the
    /// default. Because the default is itself in the list, a first category equal to the calendar's
    /// name also returns it.
    /// </summary>
    public Group GetGroup(string categories)
    {
        if (this.DefaultGroup == null)
        {
            throw new Exception("OutlookGroups default group must be set before calling method GetGroup!");
        }
        if (string.IsNullOrEmpty(categories))
        {
            return this.DefaultGroup;
        }
        string trimmedFirstCategory = categories.Split(',').First().Trim();
        Group group = this.FirstOrDefault(groupFromList => groupFromList.DisplayName == trimmedFirstCategory);
        if (group == null)
        {
            group = this.DefaultGroup;
        }
        return group;
    }
}
