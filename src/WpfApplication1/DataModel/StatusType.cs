/*
 * Lists the kinds of status a timeline entry can carry.
 */
using System.Windows;

namespace WpfApplication1.DataModel
{
    enum StatusType
    {
        Text, Picture, Link
    }
}
