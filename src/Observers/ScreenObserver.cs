/*
 * Tracks the current front screen in two static flags set by screen-change callbacks;
 * OrderObserver.CancelBillOrder reads IsNotOrder to decide whether to show its notice.
 */
namespace Get.Front.WelteRix.Observers
{
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.UI;

    internal class ScreenObserver
    {
        public static bool IsNotOrder = false;
        public static bool IsOrderEditScreen = false;

        public static void OnScreenChange(IScreen obj)
        {
            var isOrder = obj is IOrderEditScreen;
            var isPay = obj is IOrderPayScreen;

            // True for any screen other than order edit or payment.
            if (!isOrder && !isPay)
            {
                IsNotOrder = true;

                return;
            }

            IsNotOrder = false;
        }

        public static void OnOrderScreenChange(IScreen obj)
        {
            var isEdit = obj is IOrderEditScreen;
            var isPay = obj is IOrderPayScreen;

            // Payment screens, and any other screen, set the flag to false.
            if (isEdit && !isPay)
            {
                IsOrderEditScreen = true;

                return;
            }

            IsOrderEditScreen = false;
        }
    }
}
