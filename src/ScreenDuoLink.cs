/*
 * Lists three link choices for the screen: automatic, USB or Wi-Fi.
 */
namespace RemoteLaptop.Core;

public enum ScreenDuoLink { Auto, Usb, Wifi }
