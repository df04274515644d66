/*
 * Viewer states; here newViewer, not an unknown member, is zero and so the default.
 */
namespace WelsaRa.Common
{
    public enum ViewerStateEnum { newViewer, pending, accepted, emailChanged, nameChanged, bothChanged, remove};
}
