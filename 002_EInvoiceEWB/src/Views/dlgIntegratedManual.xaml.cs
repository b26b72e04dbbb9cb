/*
 * Pairs a topic title with its text for the integrated manual.
 */
using System.Windows;
using System.Windows.Controls;

namespace EInvoiceEWB.Views
{
    public class ManualTopic
    {
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
