/// <summary>
/// Generic delegate types for methods that take ref parameters, which the built-in Action and Func
/// types cannot express; they differ in which positions are ref and whether a result is returned.
/// </summary>
internal delegate void RefTailAction<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4);
internal delegate void DoubleRefAction<T1, T2, T3, T4>(T1 arg1, T2 arg2, ref T3 arg3, ref T4 arg4);
internal delegate TResult RefThirdFunc<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, ref T3 arg3, T4 arg4);
internal delegate TResult RefFourthFunc<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4);
internal delegate TResult SixArgRefFunc<T1,T2,T3,T4,T5,T6,TResult>(T1 arg1, T2 arg2,ref T3 arg3, ref T4 arg4, T5 arg5, T6 arg6);
