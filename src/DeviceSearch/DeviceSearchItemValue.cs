/*
 * A compound row view that shows a name and a value. Each of its five constructors calls
 * Initialize, which inflates the devicesearch_iteminfo layout into this LinearLayout. The ItemName
 * and ItemValue setters store the text in a backing field and copy it into the matching child
 * TextView. Those children are looked up by id on every access, and the setters dereference
 * ThisView, so they rely on Initialize having inflated successfully. If inflation throws, the
 * exception is only logged.
 */
#nullable enable
using Android.Content;
using Android.Util;
using Android.Widget;
using System;

namespace QzDroid.DeviceSearch
{
    public class DeviceSearchItemValue : LinearLayout
    {
        #region 変数

        /// <summary>
        /// コンポーネントを格納するView
        /// </summary>
        private LinearLayout? ThisView;

        /// <summary>
        /// ItemNameプロパティ用
        /// </summary>
        private string _ItemName = "";

        /// <summary>
        /// ItemValueプロパティ用
        /// </summary>
        private string _ItemValue = "";
        #endregion

        #region プロパティ

        /// <summary>
        /// 項目名を表示するTextView
        /// </summary>
        private TextView? ItemNameView => ThisView!.FindViewById<TextView>(Resource.Id.ItemName);

        /// <summary>
        /// 項目値を表示するTextView
        /// </summary>
        private TextView? ItemValueView => ThisView!.FindViewById<TextView>(Resource.Id.ItemValue);

        /// <summary>
        /// 項目名を指定する
        /// </summary>
        public string ItemName
        {
            get => _ItemName;
            set
            {
                _ItemName = value;
                // The view is found by id each time it is needed. If the layout has no such id,
                // the result is null and only the field keeps the text.
                TextView? view = ItemNameView;
                if (view != null) view.Text = value;
            }
        }

        /// <summary>
        /// 項目値を指定する
        /// </summary>
        public string ItemValue
        {
            get => _ItemValue;
            set
            {
                _ItemValue = value;
                TextView? view = ItemValueView;
                if (view != null) view.Text = value;
            }
        }

        #endregion

        #region メソッド

        #region コンストラクタ

        public DeviceSearchItemValue(Context context) : base(context)
        {
            Initialize();
        }

        public DeviceSearchItemValue(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public DeviceSearchItemValue(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Initialize();
        }

        public DeviceSearchItemValue(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            Initialize();
        }

        protected DeviceSearchItemValue(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Initialize();
        }
        #endregion

        #region プライベート メソッド

        /// <summary>
        /// インスタンスを初期化する
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Because this control is passed as the root, View.Inflate attaches the inflated
                // children to this view and returns the root. ThisView therefore refers to this
                // control itself.
                ThisView = (LinearLayout)Android.Views.View.Inflate(Context, Resource.Layout.devicesearch_iteminfo, this)!;
                if (ThisView != null)
                {
                    // Assigning through the setters copies the stored field values into the
                    // freshly inflated TextViews. During construction these are still the empty
                    // initial strings.
                    ItemName = _ItemName;
                    ItemValue = _ItemValue;
                }
            }
            catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }
        #endregion

        #endregion
    }
}
