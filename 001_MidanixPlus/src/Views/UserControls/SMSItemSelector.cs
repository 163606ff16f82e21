/*
 * Picks the item template for SMS list entries by message direction. Inbox messages get
 * ReceiveTemplate, and every other message type gets SendTemplate. Both templates are plain
 * properties assigned by the consumer, and an unassigned one is returned as null.
 */
using System;
using System.Collections.Concurrent;

using System.Windows;
using System.Windows.Controls;

using GalaSoft.MvvmLight;
using Midanix.Plus.Models.SMS;

namespace Midanix.Plus.Views.UserControls
{
    public class SMSItemSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            SMSMessage message = item as SMSMessage;
            if (message != null)
            {
                switch (message.Type)
                {
                    case SMS_Type.Inbox:
                        return ReceiveTemplate;
                    // Any type other than Inbox, including values added to SMS_Type later, is
                    // shown as sent.
                    default:
                        return SendTemplate;
                }
            }
            // Items that are not SMSMessage fall back to the base selector, which returns null.
            return base.SelectTemplate(item, container);
        }

        public DataTemplate SendTemplate { get; set; }
        public DataTemplate ReceiveTemplate { get; set; }
    }
}
