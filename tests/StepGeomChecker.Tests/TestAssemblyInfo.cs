// WinForms under Mono drives one X11 connection: tests that show forms run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
